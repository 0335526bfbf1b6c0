// Stand-in for the remote mirror server: a SignalR hub at /mirror whose updateStatus(id, data) keeps
// the last data sent under each id, and GET /status/{id} that returns it as sent (encrypted).
// Start: dotnet run --project stubs/MirrorServer -- --urls=http://127.0.0.1:5100
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton<ConcurrentDictionary<string, string>>();
var app = builder.Build();
app.MapHub<MirrorHub>("/mirror");
app.MapGet("/status/{id}", (string id, ConcurrentDictionary<string, string> statuses) =>
    statuses.TryGetValue(id, out var data) ? Results.Text(data) : Results.NotFound());
app.Run();

class MirrorHub(ConcurrentDictionary<string, string> statuses) : Hub
{
    public void UpdateStatus(string id, string data) => statuses[id] = data;
}
