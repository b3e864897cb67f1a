// The example host: plays the boot framework's part for the plug-in, and no more.
using Moonlit.Boot;
using Moonlit.Boot.Config;
using Moonlit.ServiceDiscovery.Abstractions;
using Sysato.Boot.ServiceDiscovery.Nacos;

// ExampleHost.Build takes the command-line arguments; server:port sets both the listening URL and
// the Server singleton, and the follow array lists the services whose instances the discovery
// cache keeps.
ExampleHost.Build(args).Run();

public static class ExampleHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var server = ServerConfig.GetServer(builder.Configuration);
        builder.WebHost.UseUrls($"http://localhost:{server.Port}");
        builder.Services.AddSingleton(server);
        // A missing follow section gives an empty array, so the cache follows no service.
        builder.Services.AddSingleton<IServiceDiscovery>(
            new ServiceDiscoveryImpl(builder.Configuration.GetSection("follow").Get<string[]>() ?? []));

        var context = new BootSetupContext(builder.Configuration, builder.Services);
        // The setup has to run before Build, because it adds services to the collection; the boots
        // it collects are applied to the built app afterwards.
        new NacosServiceDiscoveryBootSetup().Setup(context);
        var app = builder.Build();
        foreach (var boot in context.Boots)
        {
            boot.Use(app);
        }

        app.MapGet("/resolve/{name}", (string name, IServiceResolver resolver) => resolver.Resolve(name));
        // Reads only the IServiceDiscovery cache; unlike /resolve, it does not ask the naming
        // server itself.
        app.MapGet("/discovery/{name}", (string name, IServiceDiscovery discovery) => discovery.GetServices(name));
        return app;
    }
}
