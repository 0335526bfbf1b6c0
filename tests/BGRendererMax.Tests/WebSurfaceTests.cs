/*
 * Tests the worker's HTTP surface apart from the queue: starting without tool paths, the
 * X-Frontend-Version check, logging of request bodies, the Swagger document, killApp and the
 * default ffmpeg settings. Log checks search Worker.Logs, the one Serilog sink shared by every
 * worker in the test run.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Serilog.Events;
using Xunit;

namespace BGRendererMax.Tests;

public class WebSurfaceTests
{
    [Fact]
    public async Task StartsWithoutToolPathsLogsAndServes()
    {
        // No tool arguments are given; startup logs the refusal message, yet the root and the
        // Swagger endpoints still answer.
        await using var worker = await Worker.StartWith(Array.Empty<string>());

        Assert.Contains(Worker.Logs.Events, e => e.RenderMessage().Contains("Just can't. Incorrect startup args"));
        Assert.Equal("BGRendererMax Worker is running", await worker.Http.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.OK, (await worker.Http.GetAsync("/swagger/index.html")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await worker.Http.GetAsync("/swagger/v1/swagger.json")).StatusCode);
    }

    [Fact]
    public async Task FrontendVersionMustShareTheMajorVersion()
    {
        await using var worker = await Worker.Start();

        // Sends GET / synchronously and adds X-Frontend-Version only when a version is given.
        HttpResponseMessage Get(string version)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/");
            if (version != null) request.Headers.Add("X-Frontend-Version", version);
            return worker.Http.Send(request);
        }

        // 1.7.0 and a missing header both pass while 2.0.0 gets 400 with the version in its
        // result, so the header is optional and the major version decides.
        Assert.Equal(HttpStatusCode.OK, Get("1.7.0").StatusCode);
        Assert.Equal(HttpStatusCode.OK, Get(null).StatusCode);
        var refused = Get("2.0.0");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var result = await refused.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("2.0.0", result.GetProperty("result").GetString());
    }

    [Fact]
    public async Task RequestBodyIsLoggedAndStillReachesTheController()
    {
        await using var worker = await Worker.Start();

        var response = await worker.Post("/api/schedule", new { payload = new[] { worker.Render("logged", 2) } });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Single((await worker.Model()).GetProperty("queue").EnumerateArray());
        // The body is logged and still reaches the controller; the log event carries Method, Path
        // and Body as properties, and Body holds the posted output mask.
        Assert.Contains(Worker.Logs.Events, e =>
            Scalar(e, "Method") == "POST" && Scalar(e, "Path") == "/api/schedule" && Scalar(e, "Body").Contains(worker.Mask("logged")));
    }

    /// <summary>
    /// Gives a property's scalar value as text, or an empty string when the property is absent or
    /// not a scalar, so the comparisons above never meet null.
    /// </summary>
    static string Scalar(LogEvent logEvent, string name) =>
        logEvent.Properties.TryGetValue(name, out var value) ? (value as ScalarValue)?.Value?.ToString() ?? "" : "";

    [Fact]
    public async Task SwaggerNamesOperationsByMethodAndShowsTheVersionHeader()
    {
        await using var worker = await Worker.Start();

        var swagger = JsonDocument.Parse(await worker.Http.GetStringAsync("/swagger/v1/swagger.json")).RootElement;

        // Operations are expected to carry ids such as RunAe for POST /api/run and Greet for GET
        // /, with the version header listed as a header parameter.
        var run = swagger.GetProperty("paths").GetProperty("/api/run").GetProperty("post");
        Assert.Equal("RunAe", run.GetProperty("operationId").GetString());
        var header = run.GetProperty("parameters").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "X-Frontend-Version");
        Assert.Equal("header", header.GetProperty("in").GetString());
        // Passes whether required is absent or false.
        Assert.False(header.TryGetProperty("required", out var required) && required.GetBoolean());
        Assert.Equal("Greet", swagger.GetProperty("paths").GetProperty("/").GetProperty("get").GetProperty("operationId").GetString());
    }

    [Fact]
    public async Task KillAppKeepsRunningAndFfmpegSettingsAreTheDefaults()
    {
        await using var worker = await Worker.Start();

        // killApp answers AppKilled to both GET and POST, and the worker goes on serving
        // afterwards.
        Assert.Equal("AppKilled", (await worker.Http.GetFromJsonAsync<JsonElement>("/api/killApp")).GetProperty("result").GetString());
        var posted = await worker.Http.PostAsync("/api/killApp", null);
        Assert.Equal("AppKilled", (await posted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetString());
        Assert.Equal("BGRendererMax Worker is running", await worker.Http.GetStringAsync("/"));

        // With no settings changed, raw mode is on, sequence removal is off, the path is empty and
        // there are no template args.
        var settings = await worker.Http.GetFromJsonAsync<JsonElement>("/api/getFfmpegSettings");
        Assert.True(settings.GetProperty("isRawMode").GetBoolean());
        Assert.False(settings.GetProperty("removeSequence").GetBoolean());
        Assert.Equal("", settings.GetProperty("pathToFile").GetString());
        Assert.Empty(settings.GetProperty("templateArgs").EnumerateArray());
    }
}
