/*
 * Covers LocalState persistence and bookkeeping. Everything stored reloads equal, and the token
 * does not appear in plain text. Pairing resets fuel tracking and stamps PairedAt, so plugin lines
 * from before it are ignored. Plugin lines read by TelemetryReader become pending transfers that
 * join their tour once confirmed. Pending refuels attach only to an open tour of the same game.
 */
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace FahrerApp.Tests;

public class LocalStateTests
{
    /// <summary>
    /// Builds one plugin event line with a fixed route. The time uses the round-trip "O" format.
    /// </summary>
    static string Line(string id, string type, DateTimeOffset at) =>
        $$"""{"event_id":"{{id}}","type":"{{type}}","game":"ets2","at":"{{at:O}}","source_city":"a","source_company":"b","dest_city":"c","dest_company":"d","cargo":"e","session_id":"s","tour_id":"1"}""";

    static TransferReceipt Receipt(string json) => JsonSerializer.Deserialize<TransferReceipt>(json, JsonSerializerOptions.Web)!;

    [Fact]
    public void EverythingStoredSurvivesARestartWithTheTokenProtected()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var state = LocalState.Load(folder);
        // A fresh folder gives an empty address and token and the sound "off".
        Assert.Equal(("", "", "off"), (state.Address, state.Token(), state.NotificationSound));
        state.Pair("http://127.0.0.1:8080/", "geheim-123");
        var ticket = new QuickSaveTicket(Guid.NewGuid(), 7, "/home", 42, 1700000000, 5, true, new("a", "b", "c", "d", "e"), 2, 3, "ats", "x");
        state.QuickSaveTickets["k"] = ticket;
        state.Offsets["a.ndjson"] = 120;
        state.FuelObserved["ets2/p"] = new(5, 1200, 3000, 1200, 3000);
        state.PendingFuel.Add(new("ets2", "p", 6, 1500, 3600, true, 300, 600));
        state.Remember(new Transfer("fuel:1", "fuel", "ets2", DateTimeOffset.UtcNow, true, Litres: 300, GroupId: "g"));
        state.LaptopShortcut = Keys.Control | Keys.L;
        state.AtsHome = "/ats";
        state.Save();
        // Saving twice must still leave only state.json in the folder, with no side or temporary
        // file.
        state.Save();

        Assert.Equal(["state.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
        // The raw token text must not appear in the stored file.
        Assert.DoesNotContain("geheim-123", File.ReadAllText(Path.Combine(folder, "state.json")));
        var loaded = LocalState.Load(folder);
        Assert.Equal(("http://127.0.0.1:8080/", "geheim-123", state.PairedAt), (loaded.Address, loaded.Token(), loaded.PairedAt));
        Assert.Equal(ticket, loaded.QuickSaveTickets["k"]);
        Assert.Equal(state.Transfers, loaded.Transfers);
        Assert.Equal(state.PendingFuel, loaded.PendingFuel);
        Assert.Equal(state.FuelObserved, loaded.FuelObserved);
        Assert.Equal(120, loaded.Offsets["a.ndjson"]);
        Assert.Equal((Keys.Control | Keys.L, "/ats"), (loaded.LaptopShortcut, loaded.AtsHome));
        // QuickSaveDirectory is derived from the state folder, not stored as given.
        Assert.Equal(Path.Combine(folder, "quicksave"), loaded.QuickSaveDirectory);
    }

    [Fact]
    public void PairingStartsFreshFuelStateAndIgnoresOlderPluginLines()
    {
        var state = new LocalState();
        state.FuelSaveTimes["ets2/p"] = 5;
        state.FuelObserved["ets2/p"] = new(5, 1, 1, 1, 1);
        state.PendingFuel.Add(new("ets2", "p", 6, 2, 2, false));
        var running = state.FuelSaveTimes;
        var before = DateTimeOffset.UtcNow;
        state.Pair("http://127.0.0.1/", "t");

        // Pairing puts a new FuelSaveTimes dictionary in place rather than reusing the one held
        // before.
        Assert.NotSame(running, state.FuelSaveTimes);
        Assert.True(state.FuelSaveTimes.Count + state.FuelObserved.Count + state.PendingFuel.Count == 0);
        Assert.True(state.PairedAt >= before);
        using var old = JsonDocument.Parse(Line(Guid.NewGuid().ToString(), "job_started", before.AddMinutes(-1)));
        // A line stamped one minute before pairing is refused and adds no transfer.
        Assert.False(state.ObservePlugin(old.RootElement));
        Assert.Empty(state.Transfers);
    }

    [Fact]
    public async Task PluginLinesShowPendingOnceAndJoinTheirTourWhenReceived()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var state = new LocalState();
        var at = DateTimeOffset.UtcNow;
        File.WriteAllText(Path.Combine(folder, "a.ndjson"),
            Line(Guid.NewGuid().ToString(), "job_started", at) + "\n" + Line(Guid.NewGuid().ToString(), "job_delivered", at.AddHours(1)) + "\n");
        int saved = 0;
        // The first pass saves once for both lines. The second reader meets the same lines but
        // saves nothing, so saved stays 1.
        await new TelemetryReader(folder, state).ObservePending(() => saved++, default);
        // A restarted reader reads the same lines again, as their offsets have not moved.
        await new TelemetryReader(folder, state).ObservePending(() => saved++, default);

        Assert.Equal(1, saved);
        // Transfers are listed newest first, so the delivery precedes the start.
        Assert.Equal(["job_delivered", "job_started"], state.Transfers.Select(t => t.Kind));
        Assert.DoesNotContain(state.Transfers, t => t.Received);
        var (delivered, started) = (state.Transfers[0], state.Transfers[1]);
        // The start receipt names the tour through canonical_start and the delivery names it
        // through group_id. Both end up with GroupKey tour-1 and dispatch 7, and confirming adds
        // no entries.
        state.Confirm(started, Receipt("""{"received":true,"assignment":{"dispatch_id":7},"canonical_start":{"id":"tour-1","at":"2026-12-16T10:00:00Z"}}"""));
        state.Confirm(delivered, Receipt("""{"received":true,"assignment":{"dispatch_id":7},"canonical_start":null,"group_id":"tour-1"}"""));

        Assert.Equal(2, state.Transfers.Count);
        Assert.All(state.Transfers, t => Assert.Equal((true, "tour-1", 7), (t.Received, t.GroupKey, t.Assignment!.DispatchId)));
    }

    [Fact]
    public void RefuelJoinsOnlyTheTourInProgressOfItsGame()
    {
        var state = new LocalState();
        var at = DateTimeOffset.UtcNow;
        var fuel = new FuelJournal.Sample("ets2", "p", 1, 2, 3, true, 1, 1).Entry(false);
        // The ATS start is later but belongs to another game, so the refuel still joins the ETS2
        // tour-1.
        state.Remember(new Transfer("s1", "job_started", "ets2", at, true, GroupId: "tour-1"));
        state.Remember(new Transfer("s2", "job_started", "ats", at.AddMinutes(1), false));

        Assert.Equal("tour-1", state.PendingFuelEntry(fuel).GroupId);
        // A delivery in the same game closes the tour, so later refuels get no group.
        state.Remember(new Transfer("d1", "job_delivered", "ets2", at.AddHours(1), true, GroupId: "tour-1"));
        Assert.Null(state.PendingFuelEntry(fuel).GroupId);
        // A newer start that was cancelled does not count as a tour in progress either.
        state.Remember(new Transfer("s3", "job_started", "ets2", at.AddHours(2), true, CancelledAt: at.AddHours(3)));
        Assert.Null(state.PendingFuelEntry(fuel).GroupId);
    }
}
