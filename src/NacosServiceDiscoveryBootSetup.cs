/*
 * Reads Nacos settings from the sysato:cloud:nacos configuration section. Only when its discovery
 * subsection has children does it register the Nacos client, the resolver, NacosConfig, the boot
 * step and both hosted services. For namespace, credentials and server address, keys at the nacos
 * level take precedence over the same keys under discovery, which fall back to fixed defaults. The
 * port comes from the server section and defaults to 80.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Moonlit.Boot;
using Moonlit.ServiceDiscovery.Abstractions;
using Nacos.AspNetCore.V2;

namespace Sysato.Boot.ServiceDiscovery.Nacos
{
    public class NacosServiceDiscoveryBootSetup : IBootSetup
    {
        /// <inheritdoc />
        public void Setup(IBootSetupContext context)
        {
            var server = context.Configuration.GetSection("server");
            var nacoSection = context.Configuration.GetSection("sysato").GetSection("cloud").GetSection("nacos");
            // Both option types are bound even when discovery ends up disabled, so they still
            // resolve, with null values.
            context.Services.Configure<NacosOptions>(nacoSection);
            
            var nacoDiscoverySection = nacoSection.GetSection("discovery");
            context.Services.Configure<NacosDiscoveryOptions>(nacoDiscoverySection);
            
            // GetSection returns an empty section rather than null for a missing key, so the
            // effective gate is whether any key exists under discovery.
            if (nacoDiscoverySection != null && nacoDiscoverySection.GetChildren().Count() > 0)
            {
                context.Services.AddNacosAspNet(opts =>
                {
                    // For example, a namespace set only under discovery as "dev" gives "dev", and
                    // a namespace set nowhere gives "public".
                    opts.Namespace = nacoSection.GetValue<string>("namespace") 
                                     ?? nacoDiscoverySection.GetValue("namespace", "public");
                    opts.UserName = nacoSection.GetValue<string>("username") 
                                    ?? nacoDiscoverySection.GetValue("username", "nacos");
                    opts.Password = nacoSection.GetValue<string>("password")
                                    ?? nacoDiscoverySection.GetValue("password", "nacos");
                    var serverAddr = nacoSection.GetValue<string>("server-addr")
                                     ?? nacoDiscoverySection.GetValue("server-addr", "127.0.0.1:8848");
                    // A comma-separated value such as "a:8848,b:8848" becomes two addresses; the
                    // entries are not trimmed.
                    opts.ServerAddresses = serverAddr.Split(",").ToList();
                    opts.NamingUseRpc = true;
                    
                    
                    opts.ServiceName = nacoDiscoverySection.GetValue<string>("service", "");
                    // The group follows the same order as NacosConfig, discovery first and then
                    // top level, but here no "DEFAULT_GROUP" fallback is applied.
                    opts.GroupName = nacoDiscoverySection.GetValue<string>("group")
                                     ?? nacoSection.GetValue<string>("group");
                    opts.Port = server.GetValue<int>("port", 80);
                    // Writes the chosen options to the console; the password is not included in
                    // the serialized object.
                    Console.WriteLine("nacos discovery opts = "+System.Text.Json.JsonSerializer.Serialize(new
                    {
                        opts.ServerAddresses,
                        opts.Namespace,
                        opts.UserName,
                        opts.NamingUseRpc,
                        opts.ServiceName,
                        opts.GroupName,
                        opts.Port
                    }));
                });
                context.Log("启用 Nacos 服务发现");
                context.AddBoot(new NacosServiceDiscoveryBoot());
                context.Services.AddSingleton<IServiceResolver, ServiceResolver>();
                context.Services.AddSingleton<NacosConfig>();
                context.Services.AddHostedService<NacosHostedRetriveService>();
                context.Services.AddHostedService<NacosHostedRegisterService>();
            }
        }
    }
}
