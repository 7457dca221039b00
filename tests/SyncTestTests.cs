using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace FahrerApp.Tests;

public class SyncTestTests
{
    [Fact]
    public async Task SyncTestUploadsHeartbeatAndJobLinesAsTestEventsAndReportsARefusedToken()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var at = DateTimeOffset.UtcNow.ToString("O");
        File.WriteAllText(Path.Combine(folder, "ets2.heartbeat.json"),
            $$"""{"event_id":"hb","type":"heartbeat","game":"ets2","at":"{{at}}","paused":false}""");
        string Line(string type) => $$"""{"event_id":"{{Guid.NewGuid()}}","type":"{{type}}","game":"ets2","at":"{{at}}","source_city":"dusseldorf","source_company":"eurogoodies","dest_city":"duisburg","dest_company":"kaarfor","cargo":"beverages"}""" + "\n";
        var events = Path.Combine(folder, "ets2.ndjson");
        File.WriteAllText(events, Line("job_started") + Line("job_delivered"));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var posted = new List<(string Path, JsonElement Body)>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); } catch { return; }
                var ok = c.Request.Headers["Authorization"] == "Bearer gut";
                using (var body = new StreamReader(c.Request.InputStream))
                    if (ok) posted.Add((c.Request.Url!.AbsolutePath, JsonDocument.Parse(body.ReadToEnd()).RootElement.Clone()));
                var reply = Encoding.UTF8.GetBytes(ok ? """{"received":true,"assignment":{"dispatch_id":null}}""" : """{"error":"Token widerrufen."}""");
                c.Response.StatusCode = ok ? 200 : 401;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }
        });

        var refused = new LocalState { PairedAt = DateTimeOffset.MinValue };
        using (var bad = new Connection(url, "alt"))
        {
            var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
                new TelemetryReader(folder, refused).Send(bad, () => { }, CancellationToken.None, true));
            Assert.Equal("401 · Token widerrufen.", error.Message);
        }
        Assert.Empty(refused.Offsets);

        var state = new LocalState { PairedAt = DateTimeOffset.MinValue };
        var persisted = 0;
        using var api = new Connection(url, "gut");
        await new TelemetryReader(folder, state).Send(api, () => persisted++, CancellationToken.None, true);
        Assert.Equal(["heartbeat", "job_started", "job_delivered"], posted.Select(p => p.Body.GetProperty("type").GetString()));
        Assert.All(posted, p => Assert.Equal(("/api/v1/device/events", true), (p.Path, p.Body.GetProperty("test").GetBoolean())));
        // The offset moves past each line as it is confirmed, ending at the file's end.
        Assert.Equal((2, new FileInfo(events).Length), (persisted, state.Offsets["ets2.ndjson"]));
        listener.Stop();
    }
}
