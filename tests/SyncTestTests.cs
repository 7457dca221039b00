/*
 * Checks TelemetryReader.Send in test mode. Heartbeats and job lines are posted to
 * api/v1/device/events with test set to true, and unreadable entries are skipped. A refused token
 * surfaces the dashboard's message and moves no offsets. Offsets advance only as lines are
 * confirmed.
 */
using System.Text.Json;
using Xunit;

namespace FahrerApp.Tests;

public class SyncTestTests
{
    [Fact]
    public async Task SyncTestUploadsHeartbeatAndJobLinesAsTestEventsAndReportsARefusedToken()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // All events share one current timestamp, so none is stale.
        var at = DateTimeOffset.UtcNow.ToString("O");
        File.WriteAllText(Path.Combine(folder, "ets2.heartbeat.json"),
            $$"""{"event_id":"hb","type":"heartbeat","game":"ets2","at":"{{at}}","paused":false}""");
        // A heartbeat caught half-written and an empty event line are skipped, not fatal.
        File.WriteAllText(Path.Combine(folder, "ats.heartbeat.json"), """{"event_id":"hb2","type":"hea""");
        string Line(string type) => $$"""{"event_id":"{{Guid.NewGuid()}}","type":"{{type}}","game":"ets2","at":"{{at}}","source_city":"dusseldorf","source_company":"eurogoodies","dest_city":"duisburg","dest_company":"kaarfor","cargo":"beverages"}""" + "\n";
        var events = Path.Combine(folder, "ets2.ndjson");
        // The extra newline puts an empty line between the two events.
        File.WriteAllText(events, Line("job_started") + "\n" + Line("job_delivered"));

        using var dashboard = new TestDashboard { Answer = (_, _, _) => (200, """{"received":true,"assignment":{"dispatch_id":null}}""") };
        var url = dashboard.Url;

        // PairedAt at its minimum means no line counts as older than the pairing.
        var refused = new LocalState { PairedAt = DateTimeOffset.MinValue };
        using (var bad = new Connection(url, "alt"))
        {
            var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
                new TelemetryReader(folder, refused).Send(bad, () => { }, CancellationToken.None, true));
            Assert.Equal("401 · Token ungültig.", error.Message);
        }
        // The refused run recorded no offset, so a later run reads the same lines again.
        Assert.Empty(refused.Offsets);

        var state = new LocalState { PairedAt = DateTimeOffset.MinValue };
        var persisted = 0;
        using var api = new Connection(url, "geheim");
        await new TelemetryReader(folder, state).Send(api, () => persisted++, CancellationToken.None, true);
        // Skip(1) drops the single request made by the refused run.
        var posted = dashboard.Requests.Skip(1).Select(r => (r.Path, Body: JsonDocument.Parse(r.Body).RootElement)).ToArray();
        // The fresh heartbeat goes first, then the job lines in file order. The half-written
        // heartbeat is absent.
        Assert.Equal(["heartbeat", "job_started", "job_delivered"], posted.Select(p => p.Body.GetProperty("type").GetString()));
        Assert.All(posted, p => Assert.Equal(("api/v1/device/events", true), (p.Path, p.Body.GetProperty("test").GetBoolean())));
        // The offset moves past each line as it is confirmed, ending at the file's end.
        Assert.Equal((3, new FileInfo(events).Length), (persisted, state.Offsets["ets2.ndjson"]));
    }
}
