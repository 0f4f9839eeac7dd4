/*
 * Links a USB serial device, found by a fixed vendor and product ID, to a gateway service that
 * talks to a REST device service. Its settings live in the Windows registry under SOFTWARE\IBlock
 * in LocalMachine. Gateway's constructor reads the service URL, network, device id, key and name
 * through IBlockRegistry, and on first run creates a GUID and saves it. It then adds the first
 * matching COM port as a binary serial connection. start and stop attach or detach that connection
 * around the service's Start and Stop. DeviceAttached and DeviceRemoved rebuild or drop the
 * connection as the USB device comes and goes, and the tray icon shows the registered or start
 * state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using DeviceHive.Binary;
using DeviceHive.Device;
using System.IO.Ports;
using USBClassLibrary;
using System.Linq;

namespace iBlockGateway
{
    public class Gateway
    {
        private RestfulDeviceService deviceService;
        public GatewayService gatewayService;
        private SerialPort serialPort;
        private SerialPortBinaryConnection serialPortConnection;
        private readonly NotifyIcon notifyIcon;
        private IBlockRegistry iBlockReg;
        /// <summary>
        /// Port name taken from the first matching USB device; it stays null if no device was
        /// found.
        /// </summary>
        public String COMPORT;
        /// <summary>
        /// Set only after a connection has been built and added to the service's list;
        /// DeviceAttached checks it so repeated attach events add no second connection.
        /// </summary>
        private bool DeviceConnected = false;
        /// <summary>
        /// VID and PID form the pair that the constructor and both hot-plug handlers search for.
        /// </summary>
        private UInt32 VID = 0x483;
        private UInt32 PID = 0x5740;

        public Gateway(NotifyIcon notifyIcon)
        {
            this.notifyIcon = notifyIcon;
            iBlockReg = new IBlockRegistry();
            deviceService = new RestfulDeviceService(iBlockReg.getServiceURL(), false);
            Network network = new Network(iBlockReg.getNetworkName(), iBlockReg.getNetworkDescription());
            gatewayService = new GatewayService(deviceService, network);
            // With no saved "id", getDeviceGUID returns null, so a new GUID is made and written
            // back; later runs then keep the same identity.
            if (iBlockReg.getDeviceGUID() != null)
            {
                // Guid.Parse throws if the stored string is not a valid GUID.
                gatewayService.DeviceGuid = Guid.Parse(iBlockReg.getDeviceGUID());

            }
            else
            {
                gatewayService.DeviceGuid = Guid.NewGuid();
                iBlockReg.setDeviceGUID(gatewayService.DeviceGuid.ToString());
            }
            gatewayService.DeviceKey = iBlockReg.getDeviceKey();
            gatewayService.DeviceName = iBlockReg.getDeviceName();
            // The handler is subscribed here, before start can run Start, so the icon still
            // changes when the device registers.
            gatewayService.onRegistered += new EventHandler<EventArgs>(OnDeviceRegistered);

            List<USBClassLibrary.USBClass.DeviceProperties> deviceList = new List<USBClassLibrary.USBClass.DeviceProperties>();
            // When the lookup succeeds, only the first entry is used, even if several matching
            // devices are plugged in.
            if (USBClass.GetUSBDevice(VID, PID, ref deviceList, true))
            {
                COMPORT = deviceList.ElementAt(0).COMPort;

                // Gives 115200 baud with one-second read and write timeouts; constructing a
                // SerialPort does not open it.
                serialPort = new SerialPort(COMPORT)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    BaudRate = 115200
                };

                serialPortConnection = new SerialPortBinaryConnection(serialPort);
                // The connection is listed already, which is why start checks Contains before
                // adding.
                gatewayService.DeviceConnectionList.Add(serialPortConnection);
                DeviceConnected = true;
            }
        }

        private void OnDeviceRegistered(object sender, EventArgs e)
        {
            // Icon(Type, string) loads the icon as an embedded resource scoped by Gateway's
            // namespace.
            notifyIcon.Icon = new System.Drawing.Icon(GetType(), "icon_registered.ico");
            notifyIcon.Text = StringLib.notify_info;
            notifyIcon.Visible = true;
        }

        public IBlockRegistry getIBlockReg()
        {
            return this.iBlockReg;
        }

        public bool checkStatus()
        {
            // Reads the GUID back from the registry; the constructor has always written one by
            // this point.
            return gatewayService.CheckDevice(Guid.Parse(iBlockReg.getDeviceGUID()));
        }

        public void BuildContextMenu(System.Windows.Forms.ContextMenuStrip contextMenuStrip)
        {
            // Removes every item and adds none, so the menu is left empty.
            contextMenuStrip.Items.Clear();
        }

        public void start()
        {
            // Without a service nothing happens. Otherwise the connection is re-added if an
            // earlier stop removed it, so a stop-then-start cycle keeps the device.
            if (gatewayService != null)
            {
                if (serialPortConnection != null)
                {
                    if (!gatewayService.DeviceConnectionList.Contains(serialPortConnection))
                    {
                        gatewayService.DeviceConnectionList.Add(serialPortConnection);
                    }
                }

                gatewayService.Start();
            }
        }

        public void stop()
        {
            if (gatewayService != null)
            {

                // The service is stopped before its connection is removed. The field keeps the
                // connection so a later start can add it back.
                gatewayService.Stop();
                if (serialPortConnection != null)
                {
                    if (gatewayService.DeviceConnectionList.Contains(serialPortConnection))
                    {
                        gatewayService.DeviceConnectionList.Remove(serialPortConnection);
                    }
                }
            }
        }

        public ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, EventHandler eventHandler)
        {
            var item = new ToolStripMenuItem(displayText);

            // The Click handler is hooked up only when one is given; image and tooltip are left
            // blank.
            if (eventHandler != null) { item.Click += eventHandler; }
            item.Image = null;
            item.ToolTipText = "";
            return item;
        }

        public void DeviceAttached()
        {
            if (!DeviceConnected)
            {
                List<USBClassLibrary.USBClass.DeviceProperties> deviceList = new List<USBClassLibrary.USBClass.DeviceProperties>();
                // Repeats the constructor's lookup, so a device plugged back in may come back on a
                // different COM port.
                if (USBClass.GetUSBDevice(VID, PID, ref deviceList, true))
                {
                    COMPORT = deviceList.ElementAt(0).COMPort;

                    serialPort = new SerialPort(COMPORT)
                    {
                        ReadTimeout = 1000,
                        WriteTimeout = 1000,
                        BaudRate = 115200
                    };

                    serialPortConnection = new SerialPortBinaryConnection(serialPort);
                    gatewayService.DeviceConnectionList.Add(serialPortConnection);
                    DeviceConnected = true;
                }
            }
        }

        public void DeviceRemoved()
        {
            List<USBClassLibrary.USBClass.DeviceProperties> deviceList = new List<USBClassLibrary.USBClass.DeviceProperties>();
            // Acts only when no matching device remains. If another device with the same IDs is
            // still present, the connection and flag are left unchanged.
            if (!USBClass.GetUSBDevice(VID, PID, ref deviceList, true))
            {
                gatewayService.DeviceConnectionList.Remove(serialPortConnection);
                serialPort = null;
                serialPortConnection = null;
                // Clearing the flag lets the next DeviceAttached build a fresh connection.
                DeviceConnected = false;

                notifyIcon.Icon = new System.Drawing.Icon(GetType(), "icon_start.ico");
                notifyIcon.Text = StringLib.notify_info_error;
                notifyIcon.Visible = true;
            }
        }
    }

    /// <summary>
    /// Wraps three keys under LocalMachine\SOFTWARE: IBlock, IBlock\device and IBlock\network.
    /// Getters return the given default when a value is absent and never write that default back.
    /// </summary>
    public class IBlockRegistry
    {
        private Microsoft.Win32.RegistryKey _regDevice, _regNetwork, _reg;

        public IBlockRegistry()
        {
            // CreateSubKey opens the key if it exists and creates it otherwise. Each chain reopens
            // SOFTWARE and IBlock, and only the last key of each chain is kept.
            _reg = Microsoft.Win32.Registry.LocalMachine
                .CreateSubKey("SOFTWARE", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)
                .CreateSubKey("IBlock", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            _regDevice = Microsoft.Win32.Registry.LocalMachine
                .CreateSubKey("SOFTWARE", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)
                .CreateSubKey("IBlock", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)
                .CreateSubKey("device", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            _regNetwork = Microsoft.Win32.Registry.LocalMachine
                .CreateSubKey("SOFTWARE", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)
                .CreateSubKey("IBlock", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)
                .CreateSubKey("network", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
        }

        public String getDeviceGUID()
        {
            // The null default is what lets the constructor spot a first run.
            return (String)_regDevice.GetValue("id", null);
        }

        public void setDeviceGUID(String id)
        {
            _regDevice.SetValue("id", id);
        }

        public String getDeviceKey()
        {
            return (String)_regDevice.GetValue("key", "<device-key>");
        }

        public String getDeviceName()
        {
            return (String)_regDevice.GetValue("name", StringLib.iblock_device);
        }

        public void setDeviceName(String name)
        {
            _regDevice.SetValue("name", name);
        }

        public String getNetworkName()
        {
            return (String)_regNetwork.GetValue("name", StringLib.default_group);
        }

        public String getNetworkDescription()
        {
            return (String)_regNetwork.GetValue("description", StringLib.defaut_no_reg_group);
        }

        public void setNetworkName(String name)
        {
            _regNetwork.SetValue("name", name);
        }

        public void setNetworkDescription(String desc)
        {
            _regNetwork.SetValue("description", desc);
        }

        public String getServiceURL()
        {
            return (String)_reg.GetValue("service_url", "http://203.0.113.10/api/rest");
        }

        public String getAdmin()
        {
            return (String)_reg.GetValue("admin", "dhadmin");
        }

        public String getAdminPassword()
        {
            return (String)_reg.GetValue("admin_pw", "<admin-password>");
        }

        public bool IsRegistered()
        {
            // registered() stores 0 or 1, and any stored number other than 1 reads as false. The
            // cast expects the value to be an integer.
            if ((int)_reg.GetValue("is_registered", 0) == 1)
            {
                return true;
            }
            return false;
        }

        public void registered(bool set)
        {
            _reg.SetValue("is_registered", (set ? 1 : 0));
        }

        public String getUserName()
        {
            return (String)_reg.GetValue("login_name", "test");
        }

        public void setUserName(String name)
        {
            _reg.SetValue("login_name", name);
        }

        ~IBlockRegistry()
        {
            // Runs at finalization and closes the three keys kept in fields.
            _reg.Close();
            _regDevice.Close();
            _regNetwork.Close();
        }
    }
}
