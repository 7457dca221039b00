/*
 * Exercises DriverWindow against a TestDashboard: pairing validation, saving the laptop keys,
 * syncing the inbox, unread-message notices, posting pending preparations, and a quicksave job
 * written into a save file. All windows share one temporary folder through LocalState. The
 * dashboard builds its dispatch answers from the mutable messages and dispatches fields at request
 * time, so a test changes them between syncs to simulate the server changing. Dispose releases the
 * dashboard.
 */
using Xunit;

namespace FahrerApp.Tests;

public sealed class DriverWindowSyncTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own dashboard and request
    /// counts start from zero.
    /// </summary>
    private readonly TestDashboard dashboard = new();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private string messages = "[]";
    private const string Order = """{"id":7,"game":"ets2","source_city":"dusseldorf","source_company":"eurogoodies","dest_city":"duisburg","dest_company":"kaarfor","cargo":"beverages","watching":0,"prepared_at":null,"preparation_supported":true}""";
    /// <summary>
    /// Two otherwise identical orders, with ids 7 and 8.
    /// </summary>
    private string dispatches = $"[{Order},{Order.Replace("\"id\":7", "\"id\":8")}]";

    /// <summary>
    /// Dispatch queries, with or without a query string, return an inbox with company_id 1 built
    /// from the current fields. Every other path gets 200 with an empty object.
    /// </summary>
    public DriverWindowSyncTests() => dashboard.Answer = (method, path, body) =>
        path.StartsWith("api/v1/device/dispatches?", StringComparison.Ordinal) || path == "api/v1/device/dispatches"
            ? (200, $$"""{"v":1,"company_id":1,"user_id":2,"quicksave_supported":true,"dispatches":{{dispatches}},"messages":{{messages}}}""")
            : (200, "{}");

    /// <summary>
    /// The state is paired and saved before the window is built, so the window starts already
    /// paired with this token. The tests expect "falsch" to be refused with 401.
    /// </summary>
    private DriverWindow Window(string token = "geheim")
    {
        var state = LocalState.Load(folder);
        state.Pair(dashboard.Url, token);
        state.Save();
        return new DriverWindow(folder);
    }

    [Fact]
    public void PairingRefusesBadInputStoresAWorkingTokenAndAnOrderCanBeWatched() => Ui.On(() =>
    {
        using var window = new DriverWindow(folder);
        var (address, token, feedback) = (Ui.Field<TextBox>(window, "address"), Ui.Field<TextBox>(window, "token"), Ui.Field<Label>(window, "feedback"));
        // The three refusals cover a non-HTTP(S) address, a blank token, and a token the dashboard
        // answers with 401. Each one shows its own feedback text.
        foreach (var (url, key, message) in new[] { ("ftp://x", "geheim", "Eine HTTPS-Adresse oder eine lokale HTTP-Adresse eingeben."),
            (dashboard.Url, " ", "Fahrer-Token aus dem Dashboard eingeben."), (dashboard.Url, "falsch", "401 · Token ungültig.") })
        {
            (address.Text, token.Text) = (url, key);
            Ui.Click(window, "pair");
            Assert.Equal(message, feedback.Text);
        }
        // None of the refused attempts stored an address.
        Assert.Equal("", LocalState.Load(folder).Address);
        (address.Text, token.Text) = (dashboard.Url, "geheim");
        Ui.Click(window, "pair");
        // A successful pairing persists the address and token and fills the jobs list with both
        // orders.
        Assert.Equal((dashboard.Url, "geheim"), (LocalState.Load(folder).Address, LocalState.Load(folder).Token()));
        Assert.Equal(2, Ui.Field<ComboBox>(window, "jobs").Items.Count);
        // Watch acts on the selected job, which here is order 7, and posts exactly once.
        Ui.Click(window, "watch");
        Assert.Equal(1, dashboard.Count("api/v1/device/dispatches/7/watch"));
    });

    [Fact]
    public void LaptopKeysAreSavedOnlyAsTwoDifferentKeys() => Ui.On(() =>
    {
        using var window = Window();
        // Identical keys return an error text; two distinct keys return null and are stored as
        // laptop key and mouse key, in that order.
        Assert.Equal("Bitte zwei verschiedene Tasten wählen.", Ui.Call(window, "Save", new OverlayShortcut(Keys.F8), new OverlayShortcut(Keys.F8)));
        Assert.Null(Ui.Call(window, "Save", new OverlayShortcut(Keys.F8), new OverlayShortcut(Keys.F7)));
        var state = LocalState.Load(folder);
        Assert.Equal((Keys.F8, Keys.F7), (state.LaptopShortcut, state.MouseShortcut));
    });

    [Fact]
    public void SyncListsTheAcceptedOrdersAndGoesOfflineWithTheServersMessage() => Ui.On(() =>
    {
        using (var window = Window())
        {
            Ui.Run(() => Ui.Call(window, "Sync"));
            // Orders are listed in the server's order and the window is marked online.
            Assert.Equal([7, 8], Ui.Field<ComboBox>(window, "jobs").Items.Cast<Dispatch>().Select(d => d.Id));
            Assert.True(Ui.Field<bool>(window, "online"));
        }
        using (var refused = Window("falsch"))
        {
            // A refused token surfaces as HttpRequestException carrying the dashboard's message.
            // That same message is kept in syncProblem, and the window goes offline.
            var error = Assert.Throws<HttpRequestException>(() => Ui.Run(() => Ui.Call(refused, "Sync")));
            Assert.Equal("401 · Token ungültig.", error.Message);
            Assert.False(Ui.Field<bool>(refused, "online"));
            Assert.Equal(error.Message, Ui.Field<string>(refused, "syncProblem"));
        }
    });

    [Fact]
    public void ANewUnreadMessageGivesExactlyOneNotice() => Ui.On(() =>
    {
        // A sound other than "off" is set so that notices are played at all.
        var state = LocalState.Load(folder);
        state.NotificationSound = "gong";
        state.Save();
        using var window = Window();
        // Mono has no Windows audio, so each notice the window plays shows up as a failed playback.
        var sound = Ui.Field<Label>(window, "soundFeedback");
        Ui.Run(() => Ui.Call(window, "Sync"));
        // With no messages, the first sync plays nothing.
        Assert.Equal("", sound.Text);
        messages = """[{"id":3,"body":"Bitte melden","read_at":null}]""";
        // The unread message 3 appears and produces one notice.
        Ui.Run(() => Ui.Call(window, "Sync"));
        Assert.StartsWith("Wiedergabe fehlgeschlagen", sound.Text);
        sound.Text = "";
        // The same unread message on the next sync produces no second notice.
        Ui.Run(() => Ui.Call(window, "Sync"));
        Assert.Equal("", sound.Text);
    });

    [Fact]
    public void APendingPreparationIsPostedOnceAndDropped() => Ui.On(() =>
    {
        var state = LocalState.Load(folder);
        // Only the entry prefixed with 1, the company_id the dashboard reports, is posted and
        // removed. The entry prefixed with 5 stays stored.
        state.PendingPreparations["1/7"] = """{"game":"ets2","market":"freight"}""";
        state.PendingPreparations["5/7"] = """{"game":"ets2","market":"freight"}""";
        state.Save();
        using var window = Window();
        Ui.Run(() => Ui.Call(window, "Sync"));
        // A second sync does not post again, because the entry was dropped after the first.
        Ui.Run(() => Ui.Call(window, "Sync"));
        Assert.Equal(1, dashboard.Count("api/v1/device/dispatches/7/preparation"));
        Assert.Equal(["5/7"], LocalState.Load(folder).PendingPreparations.Keys);
    });

    [Fact]
    public void AnArmedQuickSaveOrderIsWrittenByTheAdapterAndReported() => Ui.On(() =>
    {
        // Sets CALLAREL_PYTHON to python3 only when it is unset.
        if (Environment.GetEnvironmentVariable("CALLAREL_PYTHON") == null) Environment.SetEnvironmentVariable("CALLAREL_PYTHON", "python3");
        // Order contains a single closing brace, so this replacement appends market, a pending
        // quicksave_status, urgency 1 and unit_count 2 to order 9.
        var job = Order.Replace("\"id\":7", "\"id\":9").Replace("}", ""","market":"cargo","quicksave_status":"pending","urgency":1,"unit_count":2}""");
        dispatches = $"[{job}]";
        var answer = dashboard.Answer;
        // Wraps the earlier answer. The pending-job query returns the job with dispatch, company
        // and driver ids, job-injected reports it as injected, and all other paths fall through to
        // the earlier answer.
        dashboard.Answer = (method, path, body) =>
            path.StartsWith("api/driver/pending-job?dispatch_id=9&game=ets2", StringComparison.Ordinal)
                ? (200, $$"""{"job":{{job.Replace("}", ""","dispatch_id":9,"company_id":1,"driver_id":2}""")}}}""")
            : path == "api/driver/job-injected" ? (200, """{"dispatch_id":9,"quicksave_status":"injected"}""")
            : answer(method, path, body);
        var state = LocalState.Load(folder);
        // The ETS2 home lives inside the test folder, so the save below is written there.
        state.Ets2Home = Path.Combine(folder, "ETS2");
        state.Save();
        // The stand-in game session: a process named like the game.
        var game = Path.Combine(folder, "eurotrucks2");
        // Copying /bin/sleep gives an executable with the game's process name. The finally block
        // kills it even if an assertion fails.
        File.Copy("/bin/sleep", game);
        using var session = System.Diagnostics.Process.Start(game, "60");
        try
        {
            using var window = Window();
            Ui.Run(() => Ui.Call(window, "Sync"));
            Ui.Run(() => Ui.Call(window, "Prepare"));
            var dispatch = Ui.Field<Inbox>(window, "inbox").Dispatches[0];
            // Waits until the note shows that the order is armed and waiting for a quicksave.
            Ui.Until(() => Ui.Call(window, "QuickSaveNote", dispatch) is string note && note.StartsWith("Warte auf QuickSave", StringComparison.Ordinal));
            var save = Path.Combine(state.Ets2Home, "profiles", "4142", "save", "quicksave", "game.sii");
            Directory.CreateDirectory(Path.GetDirectoryName(save)!);
            // A minimal save that contains the source company. Once it exists, the note must turn
            // to "QuickSave bereit" within the longer wait of 30.
            File.WriteAllText(save, "SiiNunit\n{\ncompany : company.volatile.eurogoodies.dusseldorf {\n}\n}\n");
            Ui.Until(() => Ui.Call(window, "QuickSaveNote", dispatch) is string note && note.StartsWith("QuickSave bereit", StringComparison.Ordinal), 30);
            // The destination company, city, cargo and the numbers 1 2 have been written into the
            // save.
            Assert.Contains("kaarfor.duisburg cargo.beverages 1 2", File.ReadAllText(save));
            // The injection was reported to the dashboard exactly once.
            Assert.Equal(1, dashboard.Count("api/driver/job-injected"));
        }
        finally { session.Kill(); }
    });

    public void Dispose() => dashboard.Dispose();
}
