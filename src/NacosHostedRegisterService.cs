/*
 * Keeps this instance registered in Nacos by re-registering it in a background loop every five
 * seconds while the host runs. StartAsync launches the loop and returns at once. StopAsync clears
 * the flag the loop checks, so the loop ends after its current pass. Each registration uses the
 * service and group from NacosConfig, the local IPv4 address and the configured server port.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Moonlit;
using Moonlit.Boot;
using Moonlit.ServiceDiscovery.Abstractions;
using Moonlit.Utility;
using Nacos.V2;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    public class NacosHostedRegisterService : IHostedService
    {
        private readonly INacosNamingService _nacosNamingService;
        private readonly NacosConfig _nacosConfig;
        private readonly Server _server;
        private readonly IServiceDiscovery _serviceDiscovery;
        private readonly ILogger _logger;

        public NacosHostedRegisterService(INacosNamingService nacosNamingService, NacosConfig nacosConfig, Server server, IServiceDiscovery serviceDiscovery,
            ILogger<NacosHostedRegisterService> logger)
        {
            _logger = logger;
            _nacosNamingService = nacosNamingService;
            _nacosConfig = nacosConfig;
            _server = server;
            _serviceDiscovery = serviceDiscovery;
        }
        /// <summary>
        /// Shared between the background loop and StopAsync, and set to true before the loop starts
        /// so that its first check passes.
        /// </summary>
        private bool isStarted = false;
        private Task _task;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            isStarted = true;
            _task = Task.Run(async () =>
            {
                while (isStarted)
                {
                    // Registration happens only when the discovery implementation is a
                    // ServiceDiscoveryImpl; for any other implementation the loop makes no
                    // registration call.
                    if (_serviceDiscovery is ServiceDiscoveryImpl)
                    {
                        await RegisterService().AnyContext();
                        // The delay is tied to the start token, so cancelling that token makes the
                        // delay throw and ends the loop task.
                        await Task.Delay(5000, cancellationToken).AnyContext();
                    }
                }
            });
            
            return Task.CompletedTask;
        }

        private async Task RegisterService()
        {
            try
            {
                // The local IP is looked up again on each pass rather than cached.
                await _nacosNamingService.RegisterInstance(_nacosConfig.Service, _nacosConfig.Group, NacosUtils.GetLocalIp(), _server.Port);
            }
            catch (Exception e)
            {
                // A failed registration is retried on the next pass.
                _logger.LogError(e, "注册Nacos服务失败");
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Only clears the flag; the loop notices it at its next check, after the current
            // registration and delay finish.
            isStarted = false;
        }
    }
}
