namespace FahrerApp;

// SKELETON: replaced by the Sync helper.
internal sealed partial class DriverWindow
{
    private async Task Sync() => await Task.CompletedTask;
    private void CheckQuickSaveSession(Connection connection, Inbox box) { }
    private async Task WatchQuickSave(Connection connection, Inbox box, Dispatch d, string key, QuickSaveTicket ticket,
        CancellationToken ct, CancellationTokenSource linked) => await Task.CompletedTask;
}
