// Stand-in for the Nacos naming server: instances kept in memory per namespace, group and service,
// on the three paths that the client stand-in calls. Start it with --urls http://localhost:8848.
using System.Collections.Concurrent;

var instances = new ConcurrentDictionary<string, ConcurrentDictionary<string, Instance>>();

ConcurrentDictionary<string, Instance> Service(HttpRequest request) => instances.GetOrAdd(
    $"{request.Query["namespaceId"]}/{request.Query["groupName"]}@@{request.Query["serviceName"]}", _ => new());

var app = WebApplication.Create(args);
app.MapPost("/nacos/v1/ns/instance", (HttpRequest request, string ip, int port) =>
    Service(request)[$"{ip}:{port}"] = new Instance(ip, port));
app.MapDelete("/nacos/v1/ns/instance", (HttpRequest request, string ip, int port) =>
    Service(request).TryRemove($"{ip}:{port}", out _));
app.MapGet("/nacos/v1/ns/instance/list", (HttpRequest request) => new { hosts = Service(request).Values });
app.Run();

record Instance(string Ip, int Port);
