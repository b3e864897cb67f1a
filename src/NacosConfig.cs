/*
 * Exposes the Nacos group and service name, reading the current options on every access so that
 * reloaded configuration takes effect without rebuilding this object.
 */
using Microsoft.Extensions.Options;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    /// <summary>
    /// Nacos 配置类 组成 namespace/group@@service
    /// </summary>
    public class NacosConfig
    {
        private readonly IOptionsMonitor<NacosOptions> _nacosOptions;
        private readonly IOptionsMonitor<NacosDiscoveryOptions> _nacosDiscoveryOptions;

        public NacosConfig(IOptionsMonitor<NacosOptions> nacosOptions,
            IOptionsMonitor<NacosDiscoveryOptions> nacosDiscoveryOptions)
        {
            _nacosOptions = nacosOptions;
            _nacosDiscoveryOptions = nacosDiscoveryOptions;
        }

        /// <summary>
        /// The discovery-level group takes precedence over the top-level group, with
        /// "DEFAULT_GROUP" used only when both are null; an empty string counts as set and is kept.
        /// </summary>
        public string Group => _nacosDiscoveryOptions.CurrentValue?.Group ?? _nacosOptions.CurrentValue?.Group ?? "DEFAULT_GROUP";

        public string Service => _nacosDiscoveryOptions.CurrentValue?.Service;
    
    }
}
