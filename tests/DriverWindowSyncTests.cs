using Xunit;

namespace FahrerApp.Tests;

public sealed class DriverWindowSyncTests : IDisposable
{
    private readonly TestDashboard dashboard = new();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private string messages = "[]";
    private const string Order = """{"id":7,"game":"ets2","source_city":"dusseldorf","source_company":"eurogoodies","dest_city":"duisburg","dest_company":"kaarfor","cargo":"beverages","watching":0,"prepared_at":null,"preparation_supported":true}""";
    private string dispatches = $"[{Order},{Order.Replace("\"id\":7", "\"id\":8")}]";

    public DriverWindowSyncTests() => dashboard.Answer = (method, path, body) =>
        path.StartsWith("api/v1/device/dispatches?", StringComparison.Ordinal) || path == "api/v1/device/dispatches"
            ? (200, $$"""{"v":1,"company_id":1,"user_id":2,"quicksave_supported":true,"dispatches":{{dispatches}},"messages":{{messages}}}""")
            : (200, "{}");

    private DriverWindow Window(string token = "geheim")
    {
        var state = LocalState.Load(folder);
        state.Pair(dashboard.Url, token);
        state.Save();
        return new DriverWindow(folder);
    }

    [Fact]
    public void SyncListsTheAcceptedOrdersAndGoesOfflineWithTheServersMessage()
    {
        using (var window = Window())
        {
            Ui.Run(() => Ui.Call(window, "Sync"));
            Assert.Equal([7, 8], Ui.Field<ComboBox>(window, "jobs").Items.Cast<Dispatch>().Select(d => d.Id));
            Assert.True(Ui.Field<bool>(window, "online"));
        }
        using (var refused = Window("falsch"))
        {
            var error = Assert.Throws<HttpRequestException>(() => Ui.Run(() => Ui.Call(refused, "Sync")));
            Assert.Equal("401 · Token ungültig.", error.Message);
            Assert.False(Ui.Field<bool>(refused, "online"));
            Assert.Equal(error.Message, Ui.Field<string>(refused, "syncProblem"));
        }
    }

    [Fact]
    public void ANewUnreadMessageGivesExactlyOneNotice()
    {
        var state = LocalState.Load(folder);
        state.NotificationSound = "gong";
        state.Save();
        using var window = Window();
        // Mono has no Windows audio, so each notice the window plays shows up as a failed playback.
        var sound = Ui.Field<Label>(window, "soundFeedback");
        Ui.Run(() => Ui.Call(window, "Sync"));
        Assert.Equal("", sound.Text);
        messages = """[{"id":3,"body":"Bitte melden","read_at":null}]""";
        Ui.Run(() => Ui.Call(window, "Sync"));
        Assert.StartsWith("Wiedergabe fehlgeschlagen", sound.Text);
        sound.Text = "";
        Ui.Run(() => Ui.Call(window, "Sync"));
        Assert.Equal("", sound.Text);
    }

    [Fact]
    public void APendingPreparationIsPostedOnceAndDropped()
    {
        var state = LocalState.Load(folder);
        state.PendingPreparations["1/7"] = """{"game":"ets2","market":"freight"}""";
        state.PendingPreparations["5/7"] = """{"game":"ets2","market":"freight"}""";
        state.Save();
        using var window = Window();
        Ui.Run(() => Ui.Call(window, "Sync"));
        Ui.Run(() => Ui.Call(window, "Sync"));
        Assert.Equal(1, dashboard.Count("api/v1/device/dispatches/7/preparation"));
        Assert.Equal(["5/7"], LocalState.Load(folder).PendingPreparations.Keys);
    }

    public void Dispose() => dashboard.Dispose();
}
