// Stand-in for the Nacos client library: only the members that the plug-in calls, spoken over HTTP
// to a naming server (the one in stubs/NacosServer, or a real one).
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Nacos.AspNetCore.V2;

namespace Nacos.V2
{
    public class Instance
    {
        public string Ip { get; set; }
        public int Port { get; set; }
    }

    public interface INacosNamingService
    {
        Task RegisterInstance(string serviceName, string groupName, string ip, int port);
        Task<List<Instance>> GetAllInstances(string serviceName, string groupName);
        Task DeregisterInstance(string serviceName, string groupName, string ip, int port);
    }

    /// <summary>
    /// Talks to the first of the configured server addresses, in the configured namespace. A failed request throws.
    /// </summary>
    public class NacosNamingService : INacosNamingService
    {
        private const string InstancePath = "/nacos/v1/ns/instance";
        private readonly HttpClient _http = new();
        private readonly NacosAspNetOptions _options;

        public NacosNamingService(IOptions<NacosAspNetOptions> options)
        {
            _options = options.Value;
            var address = _options.ServerAddresses[0].Trim();
            _http.BaseAddress = new Uri(address.Contains("://") ? address : "http://" + address);
        }

        public async Task RegisterInstance(string serviceName, string groupName, string ip, int port) =>
            (await _http.PostAsync(Query(InstancePath, serviceName, groupName, ip, port), null)).EnsureSuccessStatusCode();

        public async Task<List<Instance>> GetAllInstances(string serviceName, string groupName) =>
            (await _http.GetFromJsonAsync<InstanceList>(Query(InstancePath + "/list", serviceName, groupName))).Hosts;

        public async Task DeregisterInstance(string serviceName, string groupName, string ip, int port) =>
            (await _http.DeleteAsync(Query(InstancePath, serviceName, groupName, ip, port))).EnsureSuccessStatusCode();

        private string Query(string path, string serviceName, string groupName, string ip = null, int port = 0)
        {
            var query = $"{path}?serviceName={Uri.EscapeDataString(serviceName ?? "")}&groupName={Uri.EscapeDataString(groupName ?? "")}&namespaceId={Uri.EscapeDataString(_options.Namespace ?? "")}";
            return ip == null ? query : $"{query}&ip={Uri.EscapeDataString(ip)}&port={port}";
        }

        private class InstanceList
        {
            public List<Instance> Hosts { get; set; }
        }
    }
}

namespace Nacos.AspNetCore.V2
{
    public class NacosAspNetOptions
    {
        public string Namespace { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public List<string> ServerAddresses { get; set; }
        public bool NamingUseRpc { get; set; }
        public string ServiceName { get; set; }
        public string GroupName { get; set; }
        public int Port { get; set; }
    }

    public static class NacosServiceCollectionExtensions
    {
        /// <summary>
        /// Configures the client and registers the naming service. Credentials are not checked by this stand-in.
        /// </summary>
        public static IServiceCollection AddNacosAspNet(this IServiceCollection services, Action<NacosAspNetOptions> configure)
        {
            services.Configure(configure);
            services.AddSingleton<Nacos.V2.INacosNamingService, Nacos.V2.NacosNamingService>();
            return services;
        }
    }
}
