using System.ServiceModel;

namespace KactusDiscovery
{
    // Abre el canal WCF con el servidor de aplicaciones Kactus.
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(),
                new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name)).CreateChannel();
        }
    }
}
