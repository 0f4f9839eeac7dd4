/*
 * Runs the gateway as a tray application with no main window, driven entirely through a
 * notification-area icon. The constructor builds the icon first, hands it to the Gateway, and then
 * starts the gateway. Menu clicks, double-clicks and power events all go to that one Gateway
 * instance. At most one StatusForm is kept in a field, so any handler can refresh or activate it.
 * Exiting closes that form and hides the icon before the message loop ends.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using log4net;
using Microsoft.Win32;

namespace iBlockGateway
{
  public class IBlockApplicationContext : ApplicationContext
  {
    private static readonly string IconFileName = "icon_start.ico";
    private static readonly string DefaultTooltip = StringLib.notify_info_error;
    
    private readonly Gateway iblockGateway;
    private readonly USBStatusForm usbStatusForm;
    private readonly ILog _logger;
    private StatusForm statusForm;
    private IContainer components;
    private NotifyIcon notifyIcon;

    #region Constructors

    /// <summary>
    /// InitializeContext must run before the Gateway is created, because the gateway receives the
    /// notifyIcon it builds.
    /// </summary>
    public IBlockApplicationContext()
    {
      _logger = LogManager.GetLogger(this.GetType());
      
      InitializeContext();
      iblockGateway = new Gateway(notifyIcon);
      usbStatusForm = new USBStatusForm(this);

      // register event for power change
      SystemEvents.PowerModeChanged += OnPowerChange;

      // A startup failure does not abort the context. The error text goes into the tray tooltip,
      // so the app stays running with its menu available.
      try
      {
        iblockGateway.start();
      }
      catch (Exception e)
      {
        // NotifyIcon.Text rejects text of 64 or more characters, so longer messages are cut to 63;
        // a 100-character message keeps its first 63.
        notifyIcon.Text = e.Message.Length < 64 ? e.Message : e.Message.Substring(0, 63);
        notifyIcon.Visible = true;
      }

      _logger.Debug("Started ApplicaitonContext");
    }

    #endregion

    #region Notify Icon Event Handlers
    /// <summary>
    /// The menu is rebuilt by the gateway on every opening, and the fixed items are appended after
    /// its entries, so they always sit at the bottom.
    /// </summary>
    private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      e.Cancel = false;
      iblockGateway.BuildContextMenu(notifyIcon.ContextMenuStrip);
      notifyIcon.ContextMenuStrip.Items.Add(iblockGateway.ToolStripMenuItemWithHandler("Show &Status", new EventHandler(showStatusItem_Click)));
      notifyIcon.ContextMenuStrip.Items.Add(iblockGateway.ToolStripMenuItemWithHandler("&Help/About", null));
      notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
      notifyIcon.ContextMenuStrip.Items.Add(iblockGateway.ToolStripMenuItemWithHandler("&Exit", new EventHandler(exitItem_Click)));
    }

    private void notifyIcon_DoubleClick(object sender, EventArgs e)
    {
      ShowStatusForm();
    }

    /// <summary>
    /// A left click also opens the context menu by invoking NotifyIcon's non-public ShowContextMenu
    /// through reflection; if that method is not found, mi is null and nothing happens.
    /// </summary>
    private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        System.Reflection.MethodInfo mi =
          typeof(NotifyIcon).GetMethod("ShowContextMenu",
                                       System.Reflection.BindingFlags.Instance |
                                       System.Reflection.BindingFlags.NonPublic);
        mi?.Invoke(notifyIcon, null);
      }
    }

    #endregion

    #region Initialization

    private void InitializeContext()
    {
      components = new System.ComponentModel.Container();

      // Created inside the components container, so disposing the container also disposes the
      // icon.
      notifyIcon = new NotifyIcon(components)
      {
        ContextMenuStrip = new ContextMenuStrip(),
        Icon = new Icon(GetType(), IconFileName),
        Text = DefaultTooltip,
        Visible = true
      };

      this.notifyIcon.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenuStrip_Opening);
      this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
      this.notifyIcon.MouseUp += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseUp);
    }

    #endregion

    #region Misc Event Handlers
    /// <summary>
    /// Keeps a single status window: the first call creates and shows it, and later calls only
    /// bring it to the front.
    /// </summary>
    private void ShowStatusForm()
    {
      if (statusForm == null)
      {
        statusForm = new StatusForm(iblockGateway);
        statusForm.Closed += statusForm_Closed;
        statusForm.Show();
      }
      else
      {
        statusForm.Activate();
      }
    }

    private void showStatusItem_Click(object sender, EventArgs e)
    {
      ShowStatusForm();
    }

    /// <summary>
    /// Clearing the field lets the next ShowStatusForm build a fresh window instead of activating a
    /// closed one.
    /// </summary>
    private void statusForm_Closed(object sender, EventArgs e)
    {
      statusForm = null;
    }

    #endregion

    #region Members...

    /// <summary>
    /// Forwards the attach to the gateway first, so an open status form redraws from updated state.
    /// </summary>
    public void DeviceAttached()
    {
        iblockGateway.DeviceAttached();

        if (statusForm != null)
        {
          statusForm.updateDisplay(true);
        }
    }

    public void DeviceRemoved()
    {
        iblockGateway.DeviceRemoved();

        if (statusForm != null)
        {
          statusForm.updateDisplay(false);
        }
    }

    #endregion

    #region Other stuff...

    protected override void Dispose(bool disposing)
    {
      // Release the icon resource.
      if (disposing && components != null)
      {
        components.Dispose();
      }
    }

    private void exitItem_Click(object sender, EventArgs e)
    {
      ExitThread();
    }

    /// <summary>
    /// Hiding the icon before the loop ends stops a stale icon from staying in the tray.
    /// </summary>
    protected override void ExitThreadCore()
    {
      if (statusForm != null) { statusForm.Close(); }
      notifyIcon.Visible = false;
      base.ExitThreadCore();
    }

    private void OnPowerChange(object s, PowerModeChangedEventArgs e)
    {
      switch (e.Mode)
      {
        case PowerModes.Resume:
          _logger.Debug("Entering... Resume");
          // Restart runs on a pool thread after a 10-second wait, so the power event handler
          // returns immediately.
          Task.Run(() =>
          {
            System.Threading.Thread.Sleep(10000);
            iblockGateway.start();
          });
          break;
        case PowerModes.Suspend:
          _logger.Debug("Entering... Suspend");
          // Suspend stops the gateway synchronously, before the handler returns.
          iblockGateway.stop();
          break;
        case PowerModes.StatusChange:
          break;
      }
    }

    #endregion
  }
}
