// Stand-in for the Moonlit service-discovery abstractions: only the members that the plug-in and the example call.
using System.Collections.Concurrent;

namespace Moonlit.ServiceDiscovery.Abstractions
{
    public class ServiceDiscoveryEntity
    {
        public string IP { get; set; }
        public int Port { get; set; }
    }

    public interface IServiceDiscovery
    {
        List<ServiceDiscoveryEntity> GetServices(string serviceName);
    }

    public interface IServiceResolver
    {
        Task<List<ServiceDiscoveryEntity>> Resolve(string serviceName);
    }

    /// <summary>
    /// The cache of the services that this instance follows, filled by a refresh loop.
    /// </summary>
    public class ServiceDiscoveryImpl : IServiceDiscovery
    {
        private readonly ConcurrentDictionary<string, List<ServiceDiscoveryEntity>> _services = new();

        public ServiceDiscoveryImpl(IEnumerable<string> serviceNames)
        {
            ServiceNames = serviceNames.ToList();
        }

        public IReadOnlyList<string> ServiceNames { get; }

        public void Update(string serviceName, List<ServiceDiscoveryEntity> entities) => _services[serviceName] = entities;

        /// <summary>
        /// The cached list of a service, or null before its first refresh.
        /// </summary>
        public List<ServiceDiscoveryEntity> GetServices(string serviceName) => _services.GetValueOrDefault(serviceName);
    }
}
