/*
 * Gives USBClass a window that receives device-change notices, and forwards each arrival or
 * removal to the application context. The constructor subscribes both handlers before it
 * registers, so notices raised right after registration already reach the context. WndProc hands
 * every message to USBClass first. It then always passes the message on to the base handler, and
 * the handled flag is not consulted.
 */
using System;
using System.Windows.Forms;
using USBClassLibrary;

namespace iBlockGateway
{
  /// <summary>
  /// A form that is never shown: it receives the device change notices and hands them to the context.
  /// </summary>
  public class USBStatusForm : Form
  {
    private readonly IBlockApplicationContext context;
    private readonly USBClass usbClass;

    #region Constructors

    public USBStatusForm(IBlockApplicationContext context)
    {
      this.context = context;

      usbClass = new USBClass();
      usbClass.USBDeviceAttached += new EventHandler(usbClass_USBDeviceAttached);
      usbClass.USBDeviceRemoved += new EventHandler(usbClass_USBDeviceRemoved);
      // Registering reads the form's Handle, which creates the window even though the form is
      // never shown.
      usbClass.RegisterForDeviceChange(true, this);
    }

    #endregion

    #region USB Event Handlers

    private void usbClass_USBDeviceAttached(object sender, EventArgs e)
    {
      context.DeviceAttached();
    }

    private void usbClass_USBDeviceRemoved(object sender, EventArgs e)
    {
      context.DeviceRemoved();
    }

    protected override void WndProc(ref Message m)
    {
      bool handled = false;
      usbClass.ProcessWindowsMessage(m.Msg, m.WParam, m.LParam, ref handled);
      base.WndProc(ref m);
    }

    #endregion
  }
}
