/*
 * Checks small value types. A FreightRoute is read alike from a plugin line and from a dispatch,
 * and a route with an empty field is dropped. A message counts as unread while it or a dispatcher
 * reply is unread. TelemetryReader.ReadSignal picks only a fresh heartbeat and attaches its route.
 */
using System.Text.Json;
using Xunit;

namespace FahrerApp.Tests;

public class SmallTypesTests
{
    [Fact]
    public void RouteIsReadFromPluginLineAndDispatchAlike()
    {
        using var line = JsonDocument.Parse("""
            {"type":"job_started","event_id":"6f1c2a4e-0000-4000-8000-000000000001","game":"ets2","at":"2026-12-16T10:00:00Z",
             "source_city":"dusseldorf","source_company":"eurogoodies","dest_city":"duisburg","dest_company":"kaarfor","cargo":"cargo.beverages"}
            """);
        var dispatch = JsonSerializer.Deserialize<Dispatch>("""
            {"id":7,"game":"ets2","source_city":"dusseldorf","source_company":"eurogoodies","dest_city":"duisburg",
             "dest_company":"kaarfor","cargo":"beverages","watching":0,"prepared_at":null,"preparation_supported":null}
            """, JsonSerializerOptions.Web)!;
        // The plugin cargo "cargo.beverages" and the dispatch cargo "beverages" still give equal
        // routes.
        Assert.Equal(dispatch.Route, Transfer.FromPlugin(line.RootElement)!.Route);
        // A null preparation_supported still allows preparation.
        Assert.True(dispatch.CanPrepare);
        // The text form shows display city names, such as Düsseldorf with its umlaut.
        Assert.Contains("Düsseldorf → Duisburg", dispatch.ToString());
        // A cargo name without a known display name is returned unchanged.
        Assert.Equal("unbekannt", DispatchNames.For("ets2").Cargo("unbekannt"));
    }

    [Fact]
    public void RouteWithAnEmptyFieldIsDropped()
    {
        using var line = JsonDocument.Parse("""{"source_city":"a","source_company":"","dest_city":"b","dest_company":"c","cargo":"d"}""");
        // One empty field among the five is enough for FromPlugin to return null.
        Assert.Null(FreightRoute.FromPlugin(line.RootElement));
    }

    [Fact]
    public void MessageIsUnreadWhileItOrADispatcherReplyIsUnread()
    {
        var read = DateTimeOffset.UtcNow;
        var inbox = JsonSerializer.Deserialize<Inbox>("""
            {"v":1,"company_id":1,"user_id":2,"dispatches":[],"messages":[
              {"id":1,"body":"a","read_at":null},
              {"id":2,"body":"b","read_at":"2026-12-16T10:00:00Z","replies":[{"id":5,"body":"c","from_driver":true}]},
              {"id":3,"body":"d","read_at":"2026-12-16T10:00:00Z","replies":[{"id":6,"body":"e","from_driver":false}]}]}
            """, JsonSerializerOptions.Web)!;
        // Message 1 has no read_at. Message 2 was read and its last reply is the driver's. Message
        // 3 was read, but a dispatcher reply came after it.
        Assert.Equal([true, false, true], inbox.Messages!.Select(m => m.Unread));
    }

    [Fact]
    public void SignalIsTheFreshHeartbeatWithItsRoute()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var reader = new TelemetryReader(folder, new LocalState());
        string Beat(DateTimeOffset at, string route) =>
            $$"""{"event_id":"e","game":"ats","at":"{{at:O}}","paused":true{{route}}}""";
        // A heartbeat five minutes old is ignored, so no signal is returned.
        File.WriteAllText(Path.Combine(folder, "old.heartbeat.json"), Beat(DateTimeOffset.UtcNow.AddMinutes(-5), ""));
        Assert.Null(reader.ReadSignal());
        File.WriteAllText(Path.Combine(folder, "a.heartbeat.json"), Beat(DateTimeOffset.UtcNow, ""));
        // The fresh file gives its game and paused flag. Without route fields, Route is null.
        var signal = reader.ReadSignal()!;
        Assert.Equal(("ats", true, (FreightRoute?)null), (signal.Game, signal.Paused, (FreightRoute?)signal.Route));
        File.WriteAllText(Path.Combine(folder, "a.heartbeat.json"), Beat(DateTimeOffset.UtcNow,
            ""","source_city":"a","source_company":"b","dest_city":"c","dest_company":"d","cargo":"e" """));
        // With all five route fields present, the heartbeat carries that route.
        Assert.Equal(new FreightRoute("a", "b", "c", "d", "e"), reader.ReadSignal()!.Route);
        // A missing folder yields null rather than an exception.
        Assert.Null(new TelemetryReader(Path.Combine(folder, "missing"), new LocalState()).ReadSignal());
    }
}
