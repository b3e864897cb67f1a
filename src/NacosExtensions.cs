/*
 * Hooks removal of this instance from Nacos into application shutdown. The naming service, server
 * settings and NacosConfig are resolved up front. When shutdown begins, the instance is
 * deregistered using the service and group from NacosConfig, the local IPv4 address and the
 * configured server port.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Moonlit.Boot.Config;
using Nacos.V2;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    public static class NacosExtensions
    {
        public static IApplicationBuilder RegisterNacos(this IApplicationBuilder app,IHostApplicationLifetime lifetime, NacosOptions nacosOptions)
        {
            var namingService = app.ApplicationServices.GetRequiredService<INacosNamingService>();

            var configuration = app.ApplicationServices.GetRequiredService<IConfiguration>();

            var serverOptions = ServerConfig.GetServer(configuration);
            var nacosConfig = app.ApplicationServices.GetRequiredService<NacosConfig>();
            
            // If lifetime is null, no shutdown hook is added and the method simply returns app.
            lifetime?.ApplicationStopping.Register(() =>
            {
                namingService.DeregisterInstance(nacosConfig.Service, nacosConfig.Group,
                    NacosUtils.GetLocalIp(), serverOptions.Port);
            });
            return app;
        }
    }
}
