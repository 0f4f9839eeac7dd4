// Stand-in for USBClassLibrary, a Windows SetupAPI library that no registry serves, and for the iBlock USB device.
// A device counts as attached while the folder named by the environment variable USB_DEVICES holds a file named
// after its VID and PID in hex (0483_5740 for the iBlock) whose text is its COM port name. Linux sends no
// WM_DEVICECHANGE, so RegisterForDeviceChange also watches that folder: a file created is an arrival, a file
// deleted a removal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace USBClassLibrary
{
    public class USBClass
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private FileSystemWatcher deviceWatcher;

        public class DeviceProperties
        {
            public string COMPort;
        }

        public event EventHandler USBDeviceAttached;

        public event EventHandler USBDeviceRemoved;

        private static string DeviceFolder
        {
            get { return Environment.GetEnvironmentVariable("USB_DEVICES"); }
        }

        public static bool GetUSBDevice(uint vid, uint pid, ref List<DeviceProperties> deviceList, bool getCOMPort)
        {
            if (DeviceFolder == null)
            {
                return false;
            }
            string deviceFile = Path.Combine(DeviceFolder, string.Format("{0:x4}_{1:x4}", vid, pid));
            if (!File.Exists(deviceFile))
            {
                return false;
            }
            deviceList.Add(new DeviceProperties { COMPort = getCOMPort ? File.ReadAllText(deviceFile).Trim() : null });
            return true;
        }

        /// <summary>
        /// Sends device change notices to the form: its window receives WM_DEVICECHANGE, and the folder's changes
        /// come on its UI thread.
        /// </summary>
        public void RegisterForDeviceChange(bool register, Form form)
        {
            // reading Handle creates the form's window, which WM_DEVICECHANGE and the watcher's events need
            IntPtr windowHandle = form.Handle;
            if (register && DeviceFolder != null)
            {
                deviceWatcher = new FileSystemWatcher(DeviceFolder) { SynchronizingObject = form };
                deviceWatcher.Created += (sender, e) => Raise(USBDeviceAttached);
                deviceWatcher.Deleted += (sender, e) => Raise(USBDeviceRemoved);
                deviceWatcher.EnableRaisingEvents = true;
            }
        }

        public void ProcessWindowsMessage(int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_DEVICECHANGE)
            {
                return;
            }
            switch (wParam.ToInt32())
            {
                case DBT_DEVICEARRIVAL:
                    Raise(USBDeviceAttached);
                    handled = true;
                    break;
                case DBT_DEVICEREMOVECOMPLETE:
                    Raise(USBDeviceRemoved);
                    handled = true;
                    break;
            }
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
