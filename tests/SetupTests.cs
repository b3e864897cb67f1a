/*
 * Unit tests of NacosServiceDiscoveryBootSetup, run on in-memory configuration and a bare
 * ServiceCollection, with no host started and no naming server contacted. Setup builds the
 * context, runs the setup and returns the context and its services. Options and the NacosConfig
 * lookup then build a provider to read what was registered. The cases cover which key wins when
 * both sysato:cloud:nacos: and its discovery: section set a value, the defaults used when neither
 * does, and the case with no discovery: section, which registers nothing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Moonlit.Boot;
using Moonlit.ServiceDiscovery.Abstractions;
using Nacos.AspNetCore.V2;
using Xunit;

namespace Sysato.Boot.ServiceDiscovery.Nacos.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// The prefix of every Nacos key; the settings below append either a top-level name or
        /// discovery: plus a name.
        /// </summary>
        private const string Nacos = "sysato:cloud:nacos:";

        private static (BootSetupContext Context, IServiceCollection Services) Setup(Dictionary<string, string> settings)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var context = new BootSetupContext(configuration, new ServiceCollection());
            new NacosServiceDiscoveryBootSetup().Setup(context);
            return (context, context.Services);
        }

        /// <summary>
        /// Resolving IOptions runs the registered configure actions, so the values read here are
        /// the merged result.
        /// </summary>
        private static NacosAspNetOptions Options(IServiceCollection services) =>
            services.BuildServiceProvider().GetRequiredService<IOptions<NacosAspNetOptions>>().Value;

        [Fact]
        public void Setup_WithDiscoverySection_TopLevelKeysWinAndAllPartsAreRegistered()
        {
            var (context, services) = Setup(new()
            {
                ["server:port"] = "5005",
                [Nacos + "namespace"] = "top",
                [Nacos + "username"] = "top-user",
                [Nacos + "server-addr"] = "a:8848,b:8848",
                [Nacos + "discovery:namespace"] = "discovery",
                [Nacos + "discovery:username"] = "discovery-user",
                [Nacos + "discovery:server-addr"] = "c:8848",
                [Nacos + "discovery:service"] = "svc",
            });

            var options = Options(services);
            Assert.Equal("top", options.Namespace);
            Assert.Equal("top-user", options.UserName);
            // The comma-separated server-addr gives one entry per address, and the top-level list
            // replaces the discovery one instead of adding to it.
            Assert.Equal(new[] { "a:8848", "b:8848" }, options.ServerAddresses);
            Assert.Equal("svc", options.ServiceName);
            // Port comes from server:port, not from any Nacos key.
            Assert.Equal(5005, options.Port);
            Assert.IsType<NacosServiceDiscoveryBoot>(Assert.Single(context.Boots));
            Assert.Contains(services, d => d.ServiceType == typeof(IServiceResolver));
            Assert.Contains(services, d => d.ServiceType == typeof(NacosConfig));
            Assert.Equal(2, services.Count(d => d.ServiceType == typeof(IHostedService)));
        }

        [Fact]
        public void Setup_FallsBackToDiscoveryKeysThenDefaults()
        {
            // Only discovery keys are set, so those values come from them, and keys that are set
            // nowhere fall back to fixed defaults.
            var (_, services) = Setup(new()
            {
                [Nacos + "discovery:username"] = "discovery-user",
                [Nacos + "discovery:server-addr"] = "c:8848",
            });

            var options = Options(services);
            Assert.Equal("discovery-user", options.UserName);
            Assert.Equal(new[] { "c:8848" }, options.ServerAddresses);
            Assert.Equal("public", options.Namespace);
            Assert.Equal("nacos", options.Password);
            // With no service key, the service name is an empty string, not null.
            Assert.Equal("", options.ServiceName);
            // 80 is the default that ServerConfig gives when server:port is not set.
            Assert.Equal(80, options.Port);
        }

        [Fact]
        public void Setup_WithoutDiscoverySection_RegistersNothing()
        {
            // A top-level server-addr alone is not enough: without a discovery: section, no boot,
            // resolver or hosted service is registered.
            var (context, services) = Setup(new() { [Nacos + "server-addr"] = "a:8848" });

            Assert.Empty(context.Boots);
            Assert.DoesNotContain(services, d => d.ServiceType == typeof(IServiceResolver)
                                                 || d.ServiceType == typeof(IHostedService));
        }

        /// <summary>
        /// Group uses the opposite order from the other keys: discovery:group wins over the
        /// top-level group, and DEFAULT_GROUP applies when neither is set.
        /// </summary>
        [Theory]
        [InlineData("discovery-group", "top-group", "discovery-group")]
        [InlineData(null, "top-group", "top-group")]
        [InlineData(null, null, "DEFAULT_GROUP")]
        public void NacosConfig_Group_PrefersDiscoveryThenTopLevelThenDefault(string discoveryGroup, string topGroup, string expected)
        {
            var (_, services) = Setup(new()
            {
                [Nacos + "group"] = topGroup,
                [Nacos + "discovery:group"] = discoveryGroup,
                [Nacos + "discovery:service"] = "svc",
            });

            Assert.Equal(expected, services.BuildServiceProvider().GetRequiredService<NacosConfig>().Group);
        }
    }
}
