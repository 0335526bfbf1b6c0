/*
 * Tests the worker's service key, its mirroring of state to a remote SignalR server, and the
 * StringCipher used for that. The mirror test runs the MirrorServer build as a separate dotnet
 * process on a free port, switches mirroring on through /api/mirrorConfig and renders. It then
 * reads the stored text from GET /status/{id} and decrypts it with the key from /api/serviceKey.
 * WaitUntil polls an async condition every 200 ms for up to 30 seconds and treats
 * HttpRequestException as not ready yet.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace BGRendererMax.Tests;

public class MirrorTests
{
    [Fact]
    public async Task ServiceKeyStaysTheSameWhileTheWorkerRuns()
    {
        await using var worker = await Worker.Start();

        var first = await worker.Http.GetFromJsonAsync<JsonElement>("/api/serviceKey");
        var second = await worker.Http.GetFromJsonAsync<JsonElement>("/api/serviceKey");

        // The id is 16 letters or digits and the key 22, and both reads must return the same JSON,
        // so the pair does not change between calls.
        Assert.Matches("^[a-zA-Z0-9]{16}$", first.GetProperty("id").GetString());
        Assert.Matches("^[a-zA-Z0-9]{22}$", first.GetProperty("key").GetString());
        Assert.Equal(first.ToString(), second.ToString());
    }

    [Fact]
    public async Task MirrorServerReceivesTheEncryptedStateWhileActive()
    {
        var port = FreePort();
        using var mirror = Process.Start("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "MirrorServer.dll")}\" --urls=http://127.0.0.1:{port}");
        var mirrorHttp = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        try
        {
            await using var worker = await Worker.Start();
            var serverUrl = $"ws://127.0.0.1:{port}/mirror";
            var serviceKey = await worker.Http.GetFromJsonAsync<JsonElement>("/api/serviceKey");
            var id = serviceKey.GetProperty("id").GetString();
            // Before mirroring is switched on, the server must know nothing of this id; since
            // connection errors are retried, this wait also covers the server still starting up.
            await WaitUntil(async () => (await Status(mirrorHttp, id)).StatusCode == HttpStatusCode.NotFound);

            Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/mirrorConfig", new { isActive = true, serverUrl })).StatusCode);
            var config = await worker.Http.GetFromJsonAsync<JsonElement>("/api/mirrorConfig");
            Assert.True(config.GetProperty("isActive").GetBoolean());
            Assert.Equal(serverUrl, config.GetProperty("serverUrl").GetString());
            // Posting the same active config a second time must not open another connection, so
            // the count of established TCP connections to the mirror port is compared before and
            // after.
            var connections = Connections(port);
            Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/mirrorConfig", new { isActive = true, serverUrl })).StatusCode);
            Assert.Equal(connections, Connections(port));

            await worker.Run(worker.Render("w", 30));

            await WaitUntil(async () => (await Status(mirrorHttp, id)).IsSuccessStatusCode);
            var data = await (await Status(mirrorHttp, id)).Content.ReadAsStringAsync();
            // The server holds ciphertext, and only decrypting it with the service key gives JSON
            // whose id matches the worker model's id and whose jobs list is not empty.
            var state = JsonDocument.Parse(StringCipher.Decrypt(data, serviceKey.GetProperty("key").GetString())).RootElement;
            Assert.Equal((await worker.Model()).GetProperty("id").GetString(), state.GetProperty("id").GetString());
            Assert.NotEmpty(state.GetProperty("jobs").EnumerateArray());

            Assert.Equal(HttpStatusCode.OK, (await worker.Post("/api/mirrorConfig", new { isActive = false, serverUrl })).StatusCode);
            Assert.False((await worker.Http.GetFromJsonAsync<JsonElement>("/api/mirrorConfig")).GetProperty("isActive").GetBoolean());

            // FreePort returns a port that nothing listens on any more, so switching mirroring on
            // to that URL is expected to be refused with 400.
            var nobody = new { isActive = true, serverUrl = $"ws://127.0.0.1:{FreePort()}/mirror" };
            Assert.Equal(HttpStatusCode.BadRequest, (await worker.Post("/api/mirrorConfig", nobody)).StatusCode);
        }
        finally
        {
            // Kill runs even when an assertion fails, so the dotnet process does not outlive the
            // test.
            mirror!.Kill();
        }
    }

    [Fact]
    public void CipherRoundTripsOnlyWithTheRightKey()
    {
        // 100 copies of a 15-character fragment give 1500 characters of text.
        var plainText = string.Concat(Enumerable.Repeat("{\"frame\":\"12\"},", 100));
        var cipherText = StringCipher.Encrypt(plainText, "aB3dE");

        Assert.Equal(plainText, StringCipher.Decrypt(cipherText, "aB3dE"));
        // A wrong key may throw CryptographicException or return some other text; either way the
        // result is kept, as null or as that text, and only required to differ from the plain
        // text.
        string? withWrongKey;
        try
        {
            withWrongKey = StringCipher.Decrypt(cipherText, "zZ9yY");
        }
        catch (CryptographicException)
        {
            withWrongKey = null;
        }
        Assert.NotEqual(plainText, withWrongKey);
    }

    static Task<HttpResponseMessage> Status(HttpClient mirror, string? id) => mirror.GetAsync("/status/" + id);

    static async Task WaitUntil(Func<Task<bool>> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                if (await condition()) return;
            }
            catch (HttpRequestException)
            {
                // The mirror server is still starting.
            }
            // The deadline is checked only after a failed attempt, so the condition is always
            // tried at least once.
            Assert.True(DateTime.UtcNow < until, "Timed out");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Counts the established TCP connections on this machine whose remote port is the mirror's
    /// port, whatever local process opened them.
    /// </summary>
    static int Connections(int port) => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
        .Count(connection => connection.RemoteEndPoint.Port == port && connection.State == TcpState.Established);

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at once, so
    /// the returned port is free but not reserved.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
