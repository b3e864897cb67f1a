/*
 * End-to-end tests that run the example host against the stub naming server, which is started as a
 * separate dotnet process, and check registered instances through that server's list endpoint.
 * NamingServer is a class fixture, so every test in HostTests shares one server process, which is
 * killed on dispose. Each test uses its own service name, so one test never sees another test's
 * instances. StartHost waits for the server to answer, then builds the host from command-line
 * settings and starts it. Registration, refresh and deregistration happen after start, so
 * assertions poll with Until instead of checking once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Moonlit.ServiceDiscovery.Abstractions;
using Xunit;

namespace Sysato.Boot.ServiceDiscovery.Nacos.Tests
{
    /// <summary>
    /// The stub naming server, started on a free loopback port for the tests of this class.
    /// </summary>
    public sealed class NamingServer : IDisposable
    {
        private readonly Process _process;
        private readonly HttpClient _http = new();

        /// <summary>
        /// xUnit uses the parameterless constructor for the fixture; the internal one lets a test
        /// choose the address before the server process starts.
        /// </summary>
        public NamingServer() : this($"127.0.0.1:{HostTests.FreePort()}")
        {
        }

        internal NamingServer(string address)
        {
            Address = address;
            _http.BaseAddress = new Uri("http://" + Address);
            // Runs the stub server's dll from the test output folder, with warnings-only logging.
            // The constructor does not wait for the server to listen; Listed does that waiting.
            _process = Process.Start("dotnet", new[]
            {
                Path.Combine(AppContext.BaseDirectory, "NacosServer.dll"),
                "--urls", "http://" + Address, "--Logging:LogLevel:Default=Warning"
            });
        }

        public string Address { get; }

        /// <summary>
        /// The ip:port entries listed under a service of the public namespace and DEFAULT_GROUP, waiting for the server to start.
        /// </summary>
        public async Task<List<string>> Listed(string service)
        {
            // An HttpRequestException is retried 200 ms later, 100 times at most (about 20 s); the
            // 101st is not caught and fails the test. Other exceptions are never retried.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var list = await _http.GetFromJsonAsync<InstanceList>(
                        $"/nacos/v1/ns/instance/list?serviceName={service}&groupName=DEFAULT_GROUP&namespaceId=public");
                    // Web JSON defaults match names case-insensitively, so the server's ip and
                    // port fields fill the IP and Port of ServiceDiscoveryEntity.
                    return list.Hosts.Select(h => $"{h.IP}:{h.Port}").ToList();
                }
                catch (HttpRequestException) when (attempt < 100)
                {
                    await Task.Delay(200);
                }
            }
        }

        public void Dispose() => _process.Kill();

        private record InstanceList(List<ServiceDiscoveryEntity> Hosts);
    }

    public class HostTests : IClassFixture<NamingServer>
    {
        private readonly NamingServer _server;

        public HostTests(NamingServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free loopback port, which is read and then released
        /// for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async Task<WebApplication> StartHost(int port, string service, params string[] follow)
        {
            // Listed retries until the naming server answers, so the host only starts once the
            // server is up.
            await _server.Listed(service);
            var args = new List<string>
            {
                $"--server:port={port}",
                $"--sysato:cloud:nacos:server-addr={_server.Address}",
                $"--sysato:cloud:nacos:discovery:service={service}",
            };
            // Each followed name becomes follow:0, follow:1 and so on, which Program reads back as
            // the follow string array in the same order.
            args.AddRange(follow.Select((name, index) => $"--follow:{index}={name}"));
            var app = ExampleHost.Build(args.ToArray());
            await app.StartAsync();
            return app;
        }

        /// <summary>
        /// Checks immediately, then every 200 ms; it fails if the condition is still false on the
        /// 76th check, after 75 waits (about 15 s).
        /// </summary>
        private static async Task Until(Func<Task<bool>> condition)
        {
            for (var attempt = 0; !await condition(); attempt++)
            {
                Assert.True(attempt < 75, "timed out");
                await Task.Delay(200);
            }
        }

        [Fact]
        public async Task Register_ListsThisInstanceUnderServiceGroupLocalIpAndPort()
        {
            var port = FreePort();
            await using var app = await StartHost(port, "register");

            await Until(async () => (await _server.Listed("register")).Count > 0);

            // Exactly one entry: the IP that NacosUtils.GetLocalIp gives, plus the port this host
            // listens on.
            Assert.Equal(new[] { $"{NacosUtils.GetLocalIp()}:{port}" }, await _server.Listed("register"));
        }

        [Fact]
        public async Task Register_RetriesWhenNamingServerStartsLater()
        {
            // Nothing listens on this address until the server is started below.
            var address = $"127.0.0.1:{FreePort()}";
            await using var app = ExampleHost.Build(new[]
            {
                $"--server:port={FreePort()}", $"--sysato:cloud:nacos:server-addr={address}",
                "--sysato:cloud:nacos:discovery:service=late"
            });
            await app.StartAsync();

            // The first registration fails: nothing listens on the address yet.
            using var server = new NamingServer(address);

            // Passes only if the host keeps retrying registration until the server, which started
            // after the host, lists it.
            await Until(async () => (await server.Listed("late")).Count > 0);
        }

        [Fact]
        public async Task Refresh_FillsCacheOfEachFollowedService()
        {
            // "nobody" comes first, so each pass has refreshed it before "refresh".
            await using var first = await StartHost(FreePort(), "refresh", "nobody", "refresh");
            // The first host follows refresh, so its cache should come to hold two instances:
            // itself and this second host.
            await using var second = await StartHost(FreePort(), "refresh");
            var discovery = first.Services.GetRequiredService<IServiceDiscovery>();

            // The ?. operator counts a null list, which the cache returns before the first
            // refresh, as not ready yet.
            await Until(() => Task.FromResult(discovery.GetServices("refresh")?.Count == 2));

            // The list is empty, not null: a followed service with no instances is still written
            // to the cache.
            Assert.Empty(discovery.GetServices("nobody"));
        }

        [Fact]
        public async Task Resolve_ReturnsInstancesFromNamingServer()
        {
            var ports = new[] { FreePort(), FreePort() };
            await using var first = await StartHost(ports[0], "resolve");
            await using var second = await StartHost(ports[1], "resolve");
            await Until(async () => (await _server.Listed("resolve")).Count == 2);

            // Neither host follows anything, so these instances can only come from the naming
            // server, not from the discovery cache.
            var resolved = await first.Services.GetRequiredService<IServiceResolver>().Resolve("resolve");

            // Only the ports are compared, and both sides are sorted, because the server lists
            // instances in no fixed order.
            Assert.Equal(ports.Order(), resolved.Select(e => e.Port).Order());
        }

        [Fact]
        public async Task Stop_DeregistersThisInstance()
        {
            // This app is not declared with await using, because the test stops it and checks the
            // server before disposing it.
            var app = await StartHost(FreePort(), "deregister");
            await Until(async () => (await _server.Listed("deregister")).Count == 1);

            // Stopping alone, before disposal, has to remove the instance from the server.
            await app.StopAsync();

            await Until(async () => (await _server.Listed("deregister")).Count == 0);
            await app.DisposeAsync();
        }
    }
}
