/*
 * Tests the worker's queue through its HTTP API and SignalR hub: running and scheduling items,
 * removing a running item, adding a thread, and stopping after the broadcaster's clients leave.
 * Each test starts its own Worker and polls /api/model. Keys reads the keys of a model list whose
 * entries may be plain strings or objects with a key, and frames are read with Worker.FrameOf and
 * checked on disk through Worker.Frame.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace BGRendererMax.Tests;

public class QueueTests
{
    /// <summary>
    /// Reads either entry form, so queue and scheduledQueueItems can be read the same way.
    /// </summary>
    static string[] Keys(JsonElement model, string list) =>
        model.GetProperty(list).EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetProperty("key").GetString()).ToArray()!;

    [Fact]
    public async Task RunSharesFramesBetweenThreadsThenStartsTheNextItem()
    {
        await using var worker = await Worker.Start();

        var response = await worker.Run(worker.Render("a", 12, threads: 2), worker.Render("b", 3));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var started = await worker.Model();
        var queue = Keys(started, "queue");
        // The first item asks for 2 threads, so two jobs point at it at once, while the second
        // item waits in scheduledQueueItems.
        Assert.Equal(new[] { queue[0], queue[0] }, Worker.Jobs(started).Select(j => j.GetProperty("queueItemKey").GetString()));
        Assert.Equal(new[] { queue[1] }, Keys(started, "scheduledQueueItems"));

        // Both threads of item a end at frame 12, sharing frames 1..12 between them, and item b
        // ends at 3; 12 plus 3 gives the 15 ppm files counted below.
        var done = await worker.WaitFor(m => Worker.Done(m) && Worker.Jobs(m).Select(Worker.FrameOf).SequenceEqual(new[] { 12, 12, 3 }));
        Assert.All(Worker.Jobs(done), job => Assert.Equal("true", job.GetProperty("isDone").GetString()));
        Assert.All(Enumerable.Range(1, 12), frame => Assert.StartsWith("P6", File.ReadAllText(worker.Frame("a", frame))));
        Assert.Equal(15, Directory.GetFiles(worker.Output, "*.ppm").Length);

        // A body that is not JSON is refused with 400.
        var invalid = await worker.Http.PostAsync("/api/run", new StringContent("not json", null, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
    }

    [Fact]
    public async Task ScheduleQueuesAndRunWithoutPayloadStartsIt()
    {
        await using var worker = await Worker.Start();

        // Scheduling only queues the item: no job starts until /api/run is posted with a null
        // payload.
        await worker.Post("/api/schedule", new { payload = new[] { worker.Render("s", 3) } });
        var scheduled = await worker.Model();
        Assert.Empty(Worker.Jobs(scheduled));
        Assert.Single(Keys(scheduled, "scheduledQueueItems"));

        Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/run", new { payload = (object?)null })).StatusCode);

        await worker.WaitFor(m => Worker.Done(m) && Worker.FrameOf(Assert.Single(Worker.Jobs(m))) == 3);
    }

    [Fact]
    public async Task RemoveKillsTheItemAndDeletesItsReportedFrames()
    {
        await using var worker = await Worker.Start();
        await worker.Run(worker.Render("r", 400, threads: 2));
        // Each thread has to report frame 4 or later so that there are frames to delete on
        // removal.
        await worker.WaitFor(m => Worker.Jobs(m).All(job => Worker.FrameOf(job) >= 4));
        var key = Keys(await worker.Model(), "queue").Single();

        // An unknown key is refused with 400 and a fixed result message.
        var unknown = await worker.Post("/api/remove", new { operation = new { key = "nokey", path = "x" } });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("Invalid operation for this item.", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetString());

        var removed = await worker.Post("/api/remove", new { operation = new { key, path = WebUtility.UrlEncode(worker.Mask("r")) } });

        Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
        var model = await worker.WaitFor(m => Worker.Jobs(m).All(job => job.GetProperty("isDone").GetString() == "true"));
        Assert.Empty(Keys(model, "queue"));
        Assert.Empty(Keys(model, "scheduledQueueItems"));
        // A shell that a renderer forked just as it was killed may still be ending.
        Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("aerendercore").Length == 0, TimeSpan.FromSeconds(5)));
        // The frame each job last reported must be gone while frame 1, finished earlier, is still
        // there.
        Assert.All(Worker.Jobs(model), job => Assert.False(File.Exists(worker.Frame("r", Worker.FrameOf(job)))));
        Assert.True(File.Exists(worker.Frame("r", 1)));

        // A renderer that has reported only frame 0 leaves no frame to delete.
        var atFrameZero = worker.Render("z", 9);
        // A shell script named aerendercore, so DisposeAsync also kills it by name, prints one
        // progress line at frame 0 and sleeps; removing this item must still answer 200.
        atFrameZero["aepath"] = Path.Combine(worker.Output, "aerendercore");
        File.WriteAllText((string)atFrameZero["aepath"], "#!/bin/sh\necho 'PROGRESS:  0:00:00:00 (0) : 1'\nsleep 60\n");
        // Owner read and execute permission are enough to run the script on a Unix system.
        File.SetUnixFileMode((string)atFrameZero["aepath"], UnixFileMode.UserRead | UnixFileMode.UserExecute);
        await worker.Run(atFrameZero);
        await worker.WaitFor(m => Worker.Jobs(m).Any(job => job.GetProperty("frame").GetString() == "0"));
        key = Keys(await worker.Model(), "queue").Single();
        removed = await worker.Post("/api/remove", new { operation = new { key, path = WebUtility.UrlEncode(worker.Mask("z")) } });
        Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
    }

    [Fact]
    public async Task AddThreadStartsOneMoreRendererForTheItem()
    {
        await using var worker = await Worker.Start();
        await worker.Run(worker.Render("t", 400));
        await worker.WaitFor(m => Worker.FrameOf(Worker.Jobs(m)[0]) >= 1);

        // addThread takes no body and raises the running item's maxThreads from 1 to 2, with a
        // second unfinished job and at least two renderer processes.
        Assert.Equal(HttpStatusCode.OK, (await worker.Http.PostAsync("/api/addThread", null)).StatusCode);

        var model = await worker.Model();
        Assert.Equal(2, model.GetProperty("queue")[0].GetProperty("maxThreads").GetInt32());
        Assert.Equal(2, Worker.Jobs(model).Count(job => job.GetProperty("isDone").GetString() == ""));
        Assert.True(Process.GetProcessesByName("aerendercore").Length >= 2);
    }

    [Fact]
    public async Task BroadcasterRelaysMessagesAndStopsTheWorkerAfterTheLastClientLeaves()
    {
        await using var worker = await Worker.Start();
        // Two clients join the /broadcaster hub; SendMessage from one reaches the other as
        // ReceiveMessage(user, message).
        var url = new Uri(worker.Http.BaseAddress!, "/broadcaster");
        var sender = new HubConnectionBuilder().WithUrl(url).Build();
        var receiver = new HubConnectionBuilder().WithUrl(url).Build();
        var received = new TaskCompletionSource<string>();
        receiver.On<string, string>("ReceiveMessage", (user, message) => received.TrySetResult(user + ": " + message));
        await sender.StartAsync();
        await receiver.StartAsync();

        await sender.InvokeAsync("SendMessage", "ui", "hello");

        Assert.Equal("ui: hello", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The host's ApplicationStopping token is taken before the clients leave, so the shutdown
        // can be observed afterwards.
        var stopping = worker.Host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        await sender.DisposeAsync();
        await receiver.DisposeAsync();
        // The worker is still running 25 seconds after the last client leaves and is stopping 35
        // seconds after, so its shutdown falls between the two.
        await Task.Delay(TimeSpan.FromSeconds(25));
        Assert.False(stopping.IsCancellationRequested);
        await Task.Delay(TimeSpan.FromSeconds(10));
        Assert.True(stopping.IsCancellationRequested);
    }
}
