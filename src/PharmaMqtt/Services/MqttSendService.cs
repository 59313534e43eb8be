using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.EntityFrameworkCore;
using MQTTnet;
using Newtonsoft.Json;
using PharmaCommon.Data;
using PharmaMqtt.MQTTDefine;

namespace PharmaMqtt.Services
{
    /// <summary>
    /// Sends a reading to a device: the reading goes out as a SystemMqttReceive JSON message on the
    /// device parameter's publish topic, through the broker of the device that owns the parameter.
    /// </summary>
    public class MqttSendService
    {
        private readonly ApplicationDbContext context;

        public MqttSendService(ApplicationDbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Connects, publishes and disconnects. An unknown parameter, a parameter without a publish
        /// topic or an unreachable broker throws to the caller.
        /// </summary>
        public void Publish(long? deviceParameterId, string? value, long? dateTime)
        {
            var deviceParameter = context.DeviceParameters.Include(x => x.Devices).ThenInclude(x => x.Brokers)
                .First(x => x.Id == deviceParameterId);
            var broker = deviceParameter.Devices.Brokers;

            var options = new MqttClientOptionsBuilder().WithTcpServer(broker.Address, int.Parse(broker.Port));
            if (!string.IsNullOrEmpty(broker.Password))
            {
                // The broker row has no user name of its own; its name stands in for it.
                options.WithCredentials(broker.Name, broker.Password);
            }
            if (broker.CAFile != null || broker.RootCertificateFile != null)
            {
                options.WithTlsOptions(tls =>
                {
                    tls.UseTls();
                    // The CA file is the authority the broker's certificate must chain to; the root
                    // certificate with the private key (both PEM) is the client's own certificate.
                    if (broker.CAFile != null)
                    {
                        tls.WithTrustChain(new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(broker.CAFile)));
                    }
                    if (broker.RootCertificateFile != null && broker.PrivateKeyFile != null)
                    {
                        tls.WithClientCertificates(new[] { X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(broker.RootCertificateFile), Encoding.UTF8.GetString(broker.PrivateKeyFile)) });
                    }
                });
            }

            var payload = JsonConvert.SerializeObject(new SystemMqttReceive { DeviceParameterId = deviceParameterId, Value = value, DateTime = dateTime });
            var message = new MqttApplicationMessageBuilder().WithTopic(deviceParameter.PublishTopicName).WithPayload(payload).Build();

            using var client = new MqttClientFactory().CreateMqttClient();
            client.ConnectAsync(options.Build()).GetAwaiter().GetResult();
            client.PublishAsync(message).GetAwaiter().GetResult();
            client.DisconnectAsync().GetAwaiter().GetResult();
        }
    }
}
