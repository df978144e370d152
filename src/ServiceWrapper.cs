using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Creates a WCF channel of contract T to the application server at
    /// net.tcp://host:port/{name of T}, over NetTcpBinding without security, since the contract
    /// requires a session.
    /// </summary>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// The channel created by the constructor; it is also an IClientChannel.
        /// </summary>
        public T Channel { get; private set; }

        /// <summary>
        /// Takes the application server's host name and port.
        /// </summary>
        public ServiceWrapper(string host, string port)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }
    }
}
