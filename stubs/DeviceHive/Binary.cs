// Replacement of the DeviceHive .NET device framework (namespace DeviceHive.Binary), which no registry serves:
// only the members that iBlockGateway calls. The gateway registers its device with the server for each device
// connection; it relays no binary messages, because the iBlock device is a stand-in here.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO.Ports;
using DeviceHive.Device;

namespace DeviceHive.Binary
{
    /// <summary>
    /// Holds the device's serial port. Stand-in: Mono cannot open a pty as a serial port, so it opens nothing.
    /// </summary>
    public class SerialPortBinaryConnection
    {
        public SerialPortBinaryConnection(SerialPort serialPort)
        {
            SerialPort = serialPort;
        }

        public SerialPort SerialPort { get; private set; }
    }

    public class GatewayService
    {
        private readonly RestfulDeviceService deviceService;
        private readonly Network network;
        private bool started;

        public GatewayService(RestfulDeviceService deviceService, Network network)
        {
            this.deviceService = deviceService;
            this.network = network;
            DeviceConnectionList = new ObservableCollection<SerialPortBinaryConnection>();
            DeviceConnectionList.CollectionChanged += DeviceConnectionList_CollectionChanged;
        }

        public event EventHandler<EventArgs> onRegistered;

        public Guid DeviceGuid { get; set; }

        public string DeviceKey { get; set; }

        public string DeviceName { get; set; }

        public ObservableCollection<SerialPortBinaryConnection> DeviceConnectionList { get; private set; }

        /// <summary>
        /// Registers the device for each connection in the list; connections added later are registered at once.
        /// </summary>
        public void Start()
        {
            foreach (var connection in DeviceConnectionList)
            {
                RegisterDevice();
            }
            started = true;
        }

        public void Stop()
        {
            started = false;
        }

        /// <summary>
        /// Whether the device is registered through this gateway: started, with its connection in the list.
        /// </summary>
        public bool CheckDevice(Guid deviceGuid)
        {
            return started && deviceGuid == DeviceGuid && DeviceConnectionList.Count > 0;
        }

        private void DeviceConnectionList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (started && e.Action == NotifyCollectionChangedAction.Add)
            {
                RegisterDevice();
            }
        }

        private void RegisterDevice()
        {
            deviceService.RegisterDevice(DeviceGuid, DeviceKey, DeviceName, network);
            if (onRegistered != null)
            {
                onRegistered(this, EventArgs.Empty);
            }
        }
    }
}
