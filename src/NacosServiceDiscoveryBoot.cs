/*
 * Boot step that wires Nacos deregistration into shutdown, passing the host lifetime when the
 * builder is a WebApplication.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Moonlit.Boot;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    public class NacosServiceDiscoveryBoot : IApplicationBoot
    {
        public void Use(IApplicationBuilder app)
        {
            var options = app.ApplicationServices.GetRequiredService<IOptionsMonitor<NacosOptions>>();

            // For any other builder type the cast yields null, so no shutdown hook is added.
            var webApplication = app as WebApplication;
            app.RegisterNacos(webApplication?.Lifetime, options.CurrentValue);

        }
    }
}
