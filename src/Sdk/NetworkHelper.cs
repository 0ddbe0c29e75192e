/*
 * Finds a local TCP port, at or above a given base, that no active TCP connection is using as its
 * local port.
 */
namespace GarvoNo.Sdk
{
    #region Using Directives

    using System.Collections.ObjectModel;
    using System.Net.NetworkInformation;

    #endregion

    internal sealed class NetworkHelper
    {        
        public static int GetTcpPort(int basePort)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();

            Collection<int> usedPorts = new Collection<int>();
            foreach (TcpConnectionInformation information in connections)
            {
                usedPorts.Add(information.LocalEndPoint.Port);
            }
            
            // Only local ports of current connections count as used. The scan stops below 65535,
            // so -1 comes back when every port from basePort to 65534 is taken, or at once when
            // basePort is 65535 or more.
            for (var port = basePort; port < 65535; port++)
            {
                if (!usedPorts.Contains(port))
                {
                    return port;
                }
            }

            return -1;
        }        
    }
}
