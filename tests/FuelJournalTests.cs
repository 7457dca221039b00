/*
 * Checks that FuelJournal.Sync reads fuel totals from the quicksave under the documents folder and
 * posts every new reading. It also checks that a reading the dashboard confirms as a refuel
 * becomes one received fuel transfer in the open tour, with nothing left pending.
 */
using System.Text.Json;
using Xunit;

namespace FahrerApp.Tests;

public class FuelJournalTests
{
    [Fact]
    public async Task ARefuelInASaveIsReportedAndShownInItsTour()
    {
        var documents = Directory.CreateTempSubdirectory().FullName;
        var save = Path.Combine(documents, "Euro Truck Simulator 2", "profiles", "4142", "save", "quicksave", "game.sii");
        Directory.CreateDirectory(Path.GetDirectoryName(save)!);
        // Each write sets the file's modification time further ahead (5 s, then 10 s), so the
        // second save reads as newer than the first.
        void Write(int litres, int paid, int seconds)
        {
            File.WriteAllText(save, $"SiiNunit\n{{\neconomy : _nameless.economy {{\n total_fuel_litres: {litres}\n total_fuel_price: {paid}\n}}\n}}\n");
            File.SetLastWriteTimeUtc(save, DateTime.UtcNow.AddSeconds(seconds));
        }
        using var dashboard = new TestDashboard();
        // Only the reading with total paid 3600 is answered as a refuel of 300 litres for 600, the
        // difference from 1200/3000, grouped into tour-1.
        dashboard.Answer = (_, _, body) => (200, body.Contains("\"paid\":3600")
            ? """{"received":true,"refuel":true,"litres":300,"paid":600,"group_id":"tour-1"}""" : """{"received":true,"refuel":false}""");
        using var api = new Connection(dashboard.Url, "geheim");
        var state = new LocalState();
        state.Pair(dashboard.Url, "geheim");
        // A received job_started in tour-1 serves as the tour in progress.
        state.Remember(new Transfer("s1", "job_started", "ets2", DateTimeOffset.UtcNow, true, GroupId: "tour-1"));

        Write(1200, 3000, 5);
        // Sync returns null when the reading was posted without error.
        Assert.Null(await FuelJournal.Sync(documents, api, state, () => { }, default));
        Write(1500, 3600, 10);
        Assert.Null(await FuelJournal.Sync(documents, api, state, () => { }, default));

        Assert.Equal([(1200, 3000), (1500, 3600)], dashboard.Requests.Select(r => JsonDocument.Parse(r.Body).RootElement)
            .Select(b => (b.GetProperty("litres").GetInt32(), b.GetProperty("paid").GetInt32())));
        // Both readings were posted, but only the confirmed refuel becomes a transfer. PendingFuel
        // is empty because both posts were answered.
        var fuel = Assert.Single(state.Transfers, t => t.Kind == "fuel");
        Assert.Equal((true, 300u, 600u, "tour-1"), (fuel.Received, fuel.Litres, fuel.Paid, fuel.GroupKey));
        Assert.Empty(state.PendingFuel);
    }
}
