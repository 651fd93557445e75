using System.ServiceModel;

namespace KactusDiscovery
{
    // Abre el canal WCF con el servidor de aplicaciones Kactus: valueA es el host, valueB el puerto.
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name)).CreateChannel();
        }
    }
}
