/*
 * Shows a small status window for the gateway. A top-down panel holds three labels: the iBlock
 * name, the device GUID and the status. The first two are filled once from the gateway's registry
 * data. Only the status label changes afterwards, through updateDisplay, and the constructor first
 * calls it with the gateway's current check.
 */
using System.Drawing;
using System.Windows.Forms;

namespace iBlockGateway
{
  /// <summary>
  /// The status window: the iBlock name, the device GUID and the device's state.
  /// </summary>
  public class StatusForm : Form
  {
    /// <summary>
    /// Kept so that each later updateDisplay call can read the gateway's current COM port.
    /// </summary>
    private readonly Gateway gateway;
    private readonly Label statusLabel;

    #region Constructors

    public StatusForm(Gateway gateway)
    {
      this.gateway = gateway;
      IBlockRegistry iBlockReg = gateway.getIBlockReg();

      var panel = new FlowLayoutPanel
      {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        Padding = new Padding(10)
      };
      statusLabel = new Label { AutoSize = true };
      panel.Controls.Add(new Label { AutoSize = true, Text = StringLib.iblock_name + ": " + iBlockReg.getDeviceName() });
      panel.Controls.Add(new Label { AutoSize = true, Text = "GUID: " + iBlockReg.getDeviceGUID() });
      panel.Controls.Add(statusLabel);
      Controls.Add(panel);

      Text = StringLib.notify_info;
      ClientSize = new Size(360, 100);
      updateDisplay(gateway.checkStatus());
    }

    #endregion

    #region Members...

    public void updateDisplay(bool connected)
    {
      // When connected, shows the normal status with the port in parentheses, for example "(COM9)"
      // when the port is COM9; otherwise shows the error text with no port.
      statusLabel.Text = connected ? StringLib.status_normal + " (" + gateway.COMPORT + ")" : StringLib.notify_info_error;
    }

    #endregion
  }
}
