/*
 * Resolves a service name to its current instances by querying Nacos on each call, instead of
 * reading the lists that the polling service keeps in ServiceDiscoveryImpl. The group is chosen
 * with the same precedence used elsewhere.
 */
using Microsoft.Extensions.Options;
using Moonlit.ServiceDiscovery.Abstractions;
using Nacos.V2;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    public class ServiceResolver : IServiceResolver
    {
        private readonly INacosNamingService _nacosNamingService;
        private readonly IOptionsMonitor<NacosOptions> _nacosOptions;
        private readonly IServiceDiscovery _serviceDiscovery;
        private readonly IOptionsMonitor<NacosDiscoveryOptions> _nacosDiscoveryOptions;

        public ServiceResolver(INacosNamingService nacosNamingService,
            IOptionsMonitor<NacosOptions> nacosOptions, IServiceDiscovery serviceDiscovery,
            IOptionsMonitor<NacosDiscoveryOptions> nacosDiscoveryOptions)
        {
            _nacosNamingService = nacosNamingService;
            _nacosOptions = nacosOptions;
            _serviceDiscovery = serviceDiscovery;
            _nacosDiscoveryOptions = nacosDiscoveryOptions;
        }

        public async Task<List<ServiceDiscoveryEntity>> Resolve(string serviceName)
        {
            // Discovery group first, then the top-level group, then "DEFAULT_GROUP", matching the
            // polling service.
            var group = _nacosDiscoveryOptions.CurrentValue.Group ??
                        _nacosOptions.CurrentValue.Group ?? "DEFAULT_GROUP";
            // Each call builds a new list, so a caller can modify its result without affecting
            // other callers.
            var entites = new List<ServiceDiscoveryEntity>();
            // Exceptions from the lookup propagate to the caller; unlike the polling service,
            // nothing is caught here.
            var result = await _nacosNamingService.GetAllInstances(serviceName, group);
            foreach (var serviceInfo in result)
            {
                entites.Add(new ServiceDiscoveryEntity()
                {
                    IP = serviceInfo.Ip,
                    Port = serviceInfo.Port
                });
            }

            return entites;
        }
    }
}
