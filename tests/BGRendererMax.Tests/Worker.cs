/*
 * Starts the worker host in process for each test and gives helpers to drive it. Start supplies
 * the tool paths and StartWith builds the host from Program.CreateHostBuilder on port 0. The
 * constructor reads the bound address for the HttpClient, and tests then post requests, poll
 * /api/model with WaitFor and read jobs and frames from the JSON. DisposeAsync kills the renderer
 * and throttler processes left on the machine, then stops the host and deletes the output folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

// The renderers, the throttler and the CPU figures are machine-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BGRendererMax.Tests;

/// <summary>
/// The worker as Program joins it, on a free port of 127.0.0.1, with the stand-ins of stubs/ as
/// its tools and a fresh folder for its output.
/// </summary>
sealed class Worker : IAsyncDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Static, so every worker of the run logs into the same queue, and tests search it for their
    /// own events.
    /// </summary>
    public static readonly LogEvents Logs = new();
    public readonly IHost Host;
    public readonly HttpClient Http;
    public readonly string Output = Directory.CreateTempSubdirectory("bgrenderer").FullName;
    public readonly string Project;

    static Worker()
    {
        // Set before any host is built; UseSerilog with no logger argument uses Log.Logger, so
        // host logs go to Logs.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(Logs).CreateLogger();
    }

    Worker(IHost host)
    {
        Host = host;
        // With port 0 the server picks a free port, and the first address it reports after
        // starting gives the real one.
        var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Http = new HttpClient { BaseAddress = new Uri(address) };
        Project = Path.Combine(Output, "project.aep");
        // An empty project file is written so that the project path in each render request exists.
        File.WriteAllText(Project, "");
    }

    public static string Stub(string name) => Path.Combine(Root, "stubs", name);

    /// <summary>
    /// Extra args come after the tool paths, and the command-line configuration keeps the last
    /// value given for a key, so a later --audioPlayer replaces the default one.
    /// </summary>
    public static Task<Worker> Start(params string[] args) => StartWith(new[]
    {
        "--ffmpeg=ffmpeg", "--aftercodecs=" + Stub("aftercodecs"),
        "--processThrottler=" + Stub("processThrottler"), "--audioPlayer=" + Stub("audioPlayer")
    }.Concat(args));

    public static async Task<Worker> StartWith(IEnumerable<string> args)
    {
        // --urls goes first, so an argument given later could still override it, and port 0 lets
        // the port be chosen at start.
        var host = Program.CreateHostBuilder(args.Prepend("--urls=http://127.0.0.1:0").ToArray()).Build();
        await host.StartAsync();
        return new Worker(host);
    }

    public string Mask(string name) => Path.Combine(Output, name + "_[####].ppm");

    public string Frame(string name, int frame) => Path.Combine(Output, $"{name}_{frame:D4}.ppm");

    /// <summary>A request that renders frames 1..end of the output mask named name.</summary>
    public Dictionary<string, object> Render(string name, int end, int threads = 1) => new()
    {
        ["aepath"] = Stub("aerendercore"), ["project"] = Project, ["output"] = Mask(name),
        ["s"] = "1", ["e"] = end.ToString(), ["threads"] = threads
    };

    public Task<HttpResponseMessage> Post(string path, object body) => Http.PostAsJsonAsync(path, body);

    public Task<HttpResponseMessage> Run(params object[] requests) => Post("/api/run", new { payload = requests });

    public async Task<JsonElement> Model() => JsonDocument.Parse(await Http.GetStringAsync("/api/model")).RootElement;

    /// <summary>
    /// Polls every 200 ms until the condition holds and returns that model; after the deadline the
    /// assertion fails with the last model in its message. The condition is tested before the
    /// deadline check, so it always gets at least one try.
    /// </summary>
    public async Task<JsonElement> WaitFor(Func<JsonElement, bool> condition, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var model = await Model();
            if (condition(model)) return model;
            Assert.True(DateTime.UtcNow < until, "Timed out; last model: " + model);
            await Task.Delay(200);
        }
    }

    public static JsonElement[] Jobs(JsonElement model) => model.GetProperty("jobs").EnumerateArray().ToArray();

    public static bool Done(JsonElement model) => model.GetProperty("isDone").GetString() == "true";

    /// <summary>
    /// A frame that is empty or not a number counts as 0.
    /// </summary>
    public static int FrameOf(JsonElement job) => int.TryParse(job.GetProperty("frame").GetString(), out var frame) ? frame : 0;

    public async ValueTask DisposeAsync()
    {
        // Kills every aerendercore and processThrottler process on the machine together with its
        // child processes, waiting for each to exit, before the host stops and the output folder
        // is deleted.
        foreach (var process in Process.GetProcessesByName("aerendercore").Concat(Process.GetProcessesByName("processThrottler")))
        {
            process.Kill(true);
            process.WaitForExit();
        }
        await Host.StopAsync();
        Host.Dispose();
        Directory.Delete(Output, true);
    }

    /// <summary>
    /// Climbs parent folders from the build output to the first one holding a stubs folder; if the
    /// file system root is reached without one, Parent is null and the loop throws.
    /// </summary>
    static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
        return folder.FullName;
    }
}

/// <summary>
/// A Serilog sink that keeps every event in a concurrent queue, since events can come from any
/// request thread.
/// </summary>
sealed class LogEvents : ILogEventSink
{
    public readonly ConcurrentQueue<LogEvent> Events = new();

    public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
}
