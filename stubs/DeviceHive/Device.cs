// Replacement of the DeviceHive .NET device framework (namespace DeviceHive.Device), which no registry serves:
// only the members that iBlockGateway calls. The device is registered with the server's REST API.
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace DeviceHive.Device
{
    public class Network
    {
        public Network(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }
    }

    public class RestfulDeviceService
    {
        private readonly string serviceUrl;

        /// <param name="useWebSockets">Not used: this replacement speaks REST only.</param>
        public RestfulDeviceService(string serviceUrl, bool useWebSockets)
        {
            this.serviceUrl = serviceUrl.TrimEnd('/');
        }

        /// <summary>
        /// Registers the device with the server: PUT {serviceUrl}/device/{id} with its key, name and network.
        /// </summary>
        public void RegisterDevice(Guid id, string key, string name, Network network)
        {
            var device = new { key, name, network = new { name = network.Name, description = network.Description } };
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(serviceUrl + "/device/" + id, "PUT", JsonConvert.SerializeObject(device));
            }
        }
    }
}
