/*
 * Checks the worker's CPU figure and its pause control through the HTTP API, each test with its
 * own Worker polling /api/model. One test expects renderCPUStats.percents above zero during a long
 * render and back at zero once the item is removed. Another sets a 30 percent limit, expects a
 * processThrottler process and a lowered figure, then lifts the limit to 100. The last pauses a
 * running render, checks that its frame stops moving, and lets it continue to the end.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Xunit;

namespace BGRendererMax.Tests;

public class CpuTests
{
    static double Percents(JsonElement model) => model.GetProperty("renderCPUStats").GetProperty("percents").GetDouble();

    static string PauseState(JsonElement model) => model.GetProperty("pause").GetProperty("state").GetString()!;

    [Fact]
    public async Task CpuFigureShowsWhileRenderersRun()
    {
        await using var worker = await Worker.Start();
        await worker.Run(worker.Render("u", 400));

        await worker.WaitFor(m => Percents(m) > 0, 15);

        var key = (await worker.Model()).GetProperty("queue")[0].GetProperty("key").GetString();
        // Removing the only item stops its renderer, and the figure has to drop back to exactly
        // zero.
        await worker.Post("/api/remove", new { operation = new { key, path = WebUtility.UrlEncode(worker.Mask("u")) } });
        await worker.WaitFor(m => Percents(m) == 0, 15);
    }

    [Fact]
    public async Task CpuLimitThrottlesALaterRenderUntilFreed()
    {
        await using var worker = await Worker.Start();
        Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/cpulimit", new { limit = 30 })).StatusCode);

        await worker.Run(worker.Render("l", 400));

        // Under the 30 limit exactly one processThrottler must run and the figure must stay
        // between 0 and 60, while after the limit goes back to 100 the throttler is gone and the
        // figure climbs past 60.
        await worker.WaitFor(m => Process.GetProcessesByName("processThrottler").Length == 1 && Percents(m) is > 0 and < 60, 30);
        Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/cpulimit", new { limit = 100 })).StatusCode);
        await worker.WaitFor(m => Process.GetProcessesByName("processThrottler").Length == 0 && Percents(m) > 60, 30);
    }

    [Fact]
    public async Task PauseHoldsTheFramesAndContinueFinishes()
    {
        await using var worker = await Worker.Start();
        // Pause with nothing queued is refused with 400, so the render is started only after this
        // check.
        Assert.Equal(HttpStatusCode.BadRequest, (await worker.Post("/api/pause", new { operation = "Pause" })).StatusCode);
        await worker.Run(worker.Render("z", 40));
        // Waiting for frame 2 makes sure the renderer is really producing frames before it is
        // paused.
        await worker.WaitFor(m => Worker.FrameOf(Worker.Jobs(m)[0]) >= 2);

        Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/pause", new { operation = "Pause" })).StatusCode);

        await worker.WaitFor(m => PauseState(m) == "Paused");
        // The first delay lets a frame already in progress be reported, so the two later reads
        // compare a settled frame.
        await Task.Delay(1000);
        var frame = Worker.FrameOf(Worker.Jobs(await worker.Model())[0]);
        await Task.Delay(1500);
        Assert.Equal(frame, Worker.FrameOf(Worker.Jobs(await worker.Model())[0]));

        Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/pause", new { operation = "Continue" })).StatusCode);
        var done = await worker.WaitFor(m => Worker.Done(m) && Worker.FrameOf(Worker.Jobs(m)[0]) == 40);
        // Once Continue has let the render finish at frame 40, the pause state reads NotApplied
        // again.
        Assert.Equal("NotApplied", PauseState(done));
    }
}
