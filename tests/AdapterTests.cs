/*
 * Integration tests run the two save adapters through helper scripts started by the interpreter
 * named in CALLAREL_PYTHON. Each test runs in a fresh temporary home that Dispose deletes.
 * WriteSave builds a minimal game.sii under profiles/<profile>/save/<slot> with one job offer
 * between two companies; the tests use it either as the source save or as the QuickSave.
 */
using Xunit;

namespace FahrerApp.Tests;

/// Runs SpielstandAdapter and QuickSaveAdapter against the Python stand-ins in stubs/adapter.
public class AdapterTests : IDisposable
{
    private static readonly FreightRoute Route = new("dusseldorf", "eurogoodies", "duisburg", "kaarfor", "beverages");
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own directory.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("adapter-").FullName;

    static AdapterTests()
    {
        // Uses python3 only when no interpreter is set in the environment.
        if (Environment.GetEnvironmentVariable("CALLAREL_PYTHON") == null)
            Environment.SetEnvironmentVariable("CALLAREL_PYTHON", "python3");
    }

    public void Dispose() => Directory.Delete(home, true);

    private string WriteSave(string profile, string slot)
    {
        var path = Path.Combine(home, "profiles", profile, "save", slot, "game.sii");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """
            SiiNunit
            {
            economy : _nameless.economy {
             total_fuel_litres: 1200
             total_fuel_price: 3000
            }
            company : company.volatile.eurogoodies.dusseldorf {
             job_offer[]: kaarfor.duisburg cargo.beverages 0 1
            }
            company : company.volatile.kaarfor.duisburg {
            }
            player : _nameless.player {
            }
            }
            """);
        return path;
    }

    [Fact]
    public async Task PreparesFreightAndCargoMarketSlotsBesideTheSave()
    {
        var save = WriteSave("4142", "1");
        // The game name is given here in upper case and later in lower case, so the adapter is
        // exercised with both spellings.
        var freight = await SpielstandAdapter.WriteAsync("ETS2", Route, save, new string('a', 64), dispatchId: 7);
        Assert.Contains("#7", freight.Name);
        // The prepared slot is written beside the source save in a folder named fahrer_ followed
        // by the first 16 characters of the key.
        Assert.Contains("current_job: eurogoodies.dusseldorf kaarfor.duisburg cargo.beverages",
            File.ReadAllText(Path.Combine(home, "profiles", "4142", "save", "fahrer_aaaaaaaaaaaaaaaa", "game.sii")));

        var offered = await SpielstandAdapter.WriteAsync("ets2", Route, save, new string('b', 64), "cargo");
        Assert.True(offered.SelectedOfferMatches);
        // A requested cargo that the market does not offer restores the offer, turns the
        // preparation into a market reload, and yields a reload id different from the matching
        // case.
        var missing = await SpielstandAdapter.WriteAsync("ets2", Route, save, new string('c', 64), "cargo", gameCargo: "chemicals");
        Assert.Equal((false, true, "market_reload"), (missing.SelectedOfferMatches, missing.OfferRestored, missing.PreparationKind));
        Assert.NotEqual(offered.ReloadId, missing.ReloadId);

        // A save path that does not exist is refused with an InvalidOperationException.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SpielstandAdapter.WriteAsync("ets2", Route, Path.Combine(home, "fehlt.sii"), new string('d', 64)));
        Assert.StartsWith("Spielstand nicht gefunden", refused.Message);
    }

    [Fact]
    public async Task CatalogComesFromTheNewestQuickSave()
    {
        // Without any QuickSave in the home, the catalog is null.
        Assert.Null(await QuickSaveAdapter.Catalog(QuickSaveGame.Ets2, home, default));
        WriteSave("4142", "quicksave");
        var catalog = await QuickSaveAdapter.Catalog(QuickSaveGame.Ets2, home, default);
        Assert.Equal([new Depot("dusseldorf", "eurogoodies"), new Depot("duisburg", "kaarfor")], catalog!.Depots);
        Assert.Equal(["beverages"], catalog.Cargos);
    }

    [Fact]
    public async Task WatchEntersTheJobIntoTheNextQuickSaveAndWritesTheReceipt()
    {
        // Nanoseconds since the Unix epoch, one second ago: ticks are 100 ns, so the tick
        // difference is multiplied by 100. The QuickSave written during the watch is therefore
        // newer.
        var since = (DateTime.UtcNow.AddSeconds(-1).Ticks - DateTime.UnixEpoch.Ticks) * 100;
        var ticket = new QuickSaveTicket(Guid.NewGuid(), 7, home, 0, 0, since, true, Route, 2, 3, "ets2", "getraenke");
        var receipts = Path.Combine(home, "receipts");
        // The waiting callback writes the QuickSave itself, as the driver would after the prompt.
        await QuickSaveAdapter.Watch(ticket, receipts, () => WriteSave("4142", "quicksave"), default);

        var receipt = QuickSaveAdapter.Receipt(receipts, ticket)!;
        Assert.True(receipt.MatchesCurrentSave(home));
        // The job's units (2) and urgency (3) from the ticket appear in the written offer line.
        Assert.Contains(" job_offer[]: kaarfor.duisburg cargo.getraenke 2 3", File.ReadAllLines(receipt.SavePath!));

        // Cancelling closes the helper's stdin while it still waits for a newer QuickSave.
        using var stop = new CancellationTokenSource();
        // SinceNs at long.MaxValue means no QuickSave counts as newer, and stop.Cancel is the
        // waiting callback, so the cancel arrives while the helper waits.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            QuickSaveAdapter.Watch(ticket with { Key = Guid.NewGuid(), SinceNs = long.MaxValue }, receipts, stop.Cancel, stop.Token));
    }
}
