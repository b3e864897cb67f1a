// Stand-in for the Moonlit boot framework (the host): only the members that the plug-in and the example call.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Moonlit.Boot
{
    public interface IBootSetup
    {
        void Setup(IBootSetupContext context);
    }

    public interface IBootSetupContext
    {
        IConfiguration Configuration { get; }
        IServiceCollection Services { get; }
        void Log(string message);
        void AddBoot(IApplicationBoot boot);
    }

    public interface IApplicationBoot
    {
        void Use(IApplicationBuilder app);
    }

    public class Server
    {
        public int Port { get; set; }
    }

    /// <summary>
    /// Keeps the boots that setups add and writes their log lines to the console.
    /// </summary>
    public class BootSetupContext : IBootSetupContext
    {
        public BootSetupContext(IConfiguration configuration, IServiceCollection services)
        {
            Configuration = configuration;
            Services = services;
        }

        public IConfiguration Configuration { get; }
        public IServiceCollection Services { get; }
        public List<IApplicationBoot> Boots { get; } = new();

        public void Log(string message) => Console.WriteLine(message);

        public void AddBoot(IApplicationBoot boot) => Boots.Add(boot);
    }
}

namespace Moonlit.Boot.Config
{
    public static class ServerConfig
    {
        public static Server GetServer(IConfiguration configuration) =>
            new Server { Port = configuration.GetValue("server:port", 80) };
    }
}

namespace Moonlit.Utility
{
    public static class TaskExtensions
    {
        public static System.Runtime.CompilerServices.ConfiguredTaskAwaitable AnyContext(this Task task) =>
            task.ConfigureAwait(false);
    }
}
