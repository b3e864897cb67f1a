/*
 * Polls Nacos every two seconds for the instances of each service name held by the
 * ServiceDiscoveryImpl and writes the resulting IP and port lists back into it. StartAsync starts
 * the loop on a background task and returns immediately. StopAsync clears the shared flag, which
 * the loop checks between passes and between services. Every lookup in a pass uses one group,
 * taken from the discovery options, then the top-level options, then "DEFAULT_GROUP".
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Moonlit.ServiceDiscovery.Abstractions;
using Moonlit.Utility;
using Nacos.V2;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    /// <summary>
    /// 解析注册地址
    /// </summary>
    public class NacosHostedRetriveService : IHostedService
    {
        private readonly INacosNamingService _nacosNamingService;
        private readonly IOptionsMonitor<NacosOptions> _nacosOptions;
        /// <summary>
        /// Read by the loop and by RetriveServices and cleared by StopAsync; it is the only stop
        /// signal, because the delay takes no token.
        /// </summary>
        private bool isStarted = false;
        private readonly ILogger _logger;
        private readonly IServiceDiscovery _serviceDiscovery;
        private readonly IOptionsMonitor<NacosDiscoveryOptions> _nacosDiscoveryOptions;
        private Task _task;

        public NacosHostedRetriveService(INacosNamingService nacosNamingService, ILogger<NacosHostedRetriveService> logger,
            IOptionsMonitor<NacosOptions> nacosOptions, IServiceDiscovery serviceDiscovery,
            IOptionsMonitor<NacosDiscoveryOptions> nacosDiscoveryOptions)
        {
            _logger = logger;
            _nacosNamingService = nacosNamingService;
            _nacosOptions = nacosOptions;
            _serviceDiscovery = serviceDiscovery;
            _nacosDiscoveryOptions = nacosDiscoveryOptions;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            isStarted = true;

            _task = Task.Run(async () =>
            {
                while (isStarted)
                {
                    // Polling happens only when the discovery implementation is a
                    // ServiceDiscoveryImpl, because that type supplies the ServiceNames list and
                    // the Update method.
                    if (_serviceDiscovery is ServiceDiscoveryImpl serviceDiscoveryImpl)
                    {
                        await RetriveServices(serviceDiscoveryImpl).AnyContext();
                        await Task.Delay(2000).AnyContext();
                    }
                }
            });
            return Task.CompletedTask;
        }

        private async Task RetriveServices(ServiceDiscoveryImpl serviceDiscoveryImpl)
        {
            try
            {
                // Re-read on each pass, so reloaded options apply to the next poll; for example, a
                // null discovery group and a top-level group of "G1" give "G1".
                var group = _nacosDiscoveryOptions.CurrentValue.Group ??
                            _nacosOptions.CurrentValue.Group ?? "DEFAULT_GROUP";
                var serviceNames = serviceDiscoveryImpl.ServiceNames;
                foreach (var serviceName in serviceNames)
                {
                    // Checked before each service so that a stop request cuts a pass short instead
                    // of querying every remaining service.
                    if (!isStarted)
                    { return; }

                    // A new list is built for each service, so Update receives an empty list when
                    // Nacos returns no instances.
                    var entites = new List<ServiceDiscoveryEntity>();
                    var result = await _nacosNamingService.GetAllInstances(serviceName, group);
                    foreach (var serviceInfo in result)
                    {
                        entites.Add(new ServiceDiscoveryEntity()
                        {
                            IP = serviceInfo.Ip,
                            Port = serviceInfo.Port
                        });
                    }

                    // Update is called per service, so services handled before a failing lookup
                    // keep their new lists.
                    serviceDiscoveryImpl.Update(serviceName, entites);
                }
            }
            catch (Exception e)
            {
                // A single failing lookup aborts the rest of this pass; the loop retries every
                // service after the next delay.
                _logger.LogError(e, "解析Nacos服务失败");
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            isStarted = false;
        }
    }
}
