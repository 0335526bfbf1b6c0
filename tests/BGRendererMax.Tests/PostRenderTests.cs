/*
 * Tests the steps an item runs around its render: the REMOVE_EXISTING pre-render, the FFMPEG and
 * AFTERCODECS post-renders, and playing a sound. Steps builds a one-step list for the request's
 * preRenders or postRenders, with every argument URL-encoded. Step reads back the first such step
 * of the first queue item from /api/model, and its state ends at Finished or Error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace BGRendererMax.Tests;

public class PostRenderTests
{
    static JsonElement Step(JsonElement model, string list) => model.GetProperty("queue")[0].GetProperty(list)[0];

    static string State(JsonElement step) => step.GetProperty("state").GetString()!;

    static object[] Steps(string type, params string[] args) => new object[] { new { type, args } };

    [Fact]
    public async Task RemoveExistingDeletesStaleFramesOnceBeforeRendering()
    {
        await using var worker = await Worker.Start();
        // Frames 1 to 6 already exist as plain text; after the run all 8 must begin with P6, the
        // binary PPM header, so none of the stale text is left.
        foreach (var frame in Enumerable.Range(1, 6)) File.WriteAllText(worker.Frame("x", frame), "stale");
        var request = worker.Render("x", 8, threads: 2);
        request["preRenders"] = Steps("REMOVE_EXISTING", WebUtility.UrlEncode(worker.Mask("x")));

        await worker.Run(request);

        var done = await worker.WaitFor(Worker.Done);
        Assert.Equal("Finished", State(Step(done, "preRenders")));
        Assert.All(Enumerable.Range(1, 8), frame => Assert.StartsWith("P6", File.ReadAllText(worker.Frame("x", frame))));
    }

    [Fact]
    public async Task FfmpegMakesTheMovieAfterTheLastJobOrFails()
    {
        await using var worker = await Worker.Start();
        var movie = Path.Combine(worker.Output, "movie.mp4");
        var request = worker.Render("m", 6, threads: 2);
        // The mask is URL-encoded, then %23 is turned back into #, which gives %5B####%5D, the
        // form FixFfmpegPath rewrites into a %04d pattern.
        request["postRenders"] = Steps("FFMPEG", "-y", "-i", WebUtility.UrlEncode(worker.Mask("m")).Replace("%23", "#"), WebUtility.UrlEncode(movie));

        await worker.Run(request);

        await worker.WaitFor(m => State(Step(m, "postRenders")) == "Finished");
        Assert.True(new FileInfo(movie).Length > 0);

        // Running the same request again with an input file that does not exist must end the step
        // in Error with a non-empty errorMessage.
        request["postRenders"] = Steps("FFMPEG", "-i", WebUtility.UrlEncode(Path.Combine(worker.Output, "none.ppm")), WebUtility.UrlEncode(movie));
        await worker.Run(request);
        var failed = Step(await worker.WaitFor(m => State(Step(m, "postRenders")) == "Error"), "postRenders");
        Assert.NotEqual("", failed.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task AfterCodecsEncodesWithProgressOrFails()
    {
        await using var worker = await Worker.Start();
        var movie = Path.Combine(worker.Output, "movie.mp4");
        var request = worker.Render("c", 6);
        // AFTERCODECS gets a printf-style %04d pattern directly rather than a bracketed frame
        // mask.
        request["postRenders"] = Steps("AFTERCODECS", "-y", "-i", WebUtility.UrlEncode(Path.Combine(worker.Output, "c_%04d.ppm")), WebUtility.UrlEncode(movie));

        await worker.Run(request);

        var done = Step(await worker.WaitFor(m => State(Step(m, "postRenders")) == "Finished"), "postRenders");
        // The step's frame field holds the last frame the encoder reported, 6 for the six rendered
        // frames.
        Assert.Equal("6", done.GetProperty("frame").GetString());
        Assert.True(File.Exists(movie));

        // An unknown option on its own is enough to make the encoder step fail.
        request["postRenders"] = Steps("AFTERCODECS", "-no-such-option");
        await worker.Run(request);
        await worker.WaitFor(m => State(Step(m, "postRenders")) == "Error");
    }

    [Fact]
    public async Task SoundIsPlayedAtTheEndAndOnRequest()
    {
        // With the default audioPlayer, /api/playSound answers OK and leaves the model's
        // errorMessage empty.
        await using (var worker = await Worker.Start())
        {
            var played = await worker.Http.GetFromJsonAsync<JsonElement>("/api/playSound");
            Assert.Equal("OK", played.GetProperty("result").GetString());
            Assert.Equal("", (await worker.Model()).GetProperty("errorMessage").GetString());
        }

        // This path is never created, so once it is given as audioPlayer every attempt to play
        // fails and errorMessage names the path.
        var missing = Path.Combine(Worker.Root, "stubs", "noAudioPlayer");
        await using (var worker = await Worker.Start("--audioPlayer=" + missing))
        {
            var request = worker.Render("p", 2);
            request["playSound"] = true;
            await worker.Run(request);
            await worker.WaitFor(m => m.GetProperty("errorMessage").GetString()!.Contains(missing));

            // A new run with no payload clears errorMessage, and a later /api/playSound sets it
            // again.
            await worker.Run();
            Assert.Equal("", (await worker.Model()).GetProperty("errorMessage").GetString());
            await worker.Http.GetAsync("/api/playSound");
            Assert.Contains(missing, (await worker.Model()).GetProperty("errorMessage").GetString());
        }
    }
}
