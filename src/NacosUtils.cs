/*
 * Finds the first IPv4 address in this host's DNS entry, which is the address used to register and
 * deregister the instance in Nacos.
 */
using System.Net;
using System.Net.Sockets;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    public class NacosUtils
    {
        /// <summary>
        /// 获取本地IP
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIp()
        {
            // Returns null when the host entry lists no IPv4 address.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
    }
}
