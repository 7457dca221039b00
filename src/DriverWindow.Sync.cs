/*
 * Performs one dashboard round trip: it marks spooled lines as pending, loads the inbox (with
 * transfer history at most every two minutes), refreshes the job list, notifications and control
 * states, and uploads the spool and pending preparations. It then starts fuel and QuickSave work.
 * CheckQuickSaveSession ties QuickSave state to a (connection, company, driver) account, replacing
 * the session when that account changes, and launches catalog syncs, receipt uploads and at most
 * one ticket watch. WatchQuickSave carries one ticket to a receipt and a report; its finally block
 * clears the shared working fields only while its own session is still running.
 */
namespace FahrerApp;

/// <summary>The dashboard round trip behind the 5-second timer, Aktualisieren and every action.</summary>
internal sealed partial class DriverWindow
{
    private async Task Sync()
    {
        // api is copied, so a pairing that replaces it during the await can be detected
        // afterwards.
        var connection = api;
        if (connection is null) return;
        // Lines the plugin wrote since the last round show as pending before they are uploaded.
        await spool.ObservePending(state.Save, lifetime.Token);
        // History is requested only once the next-history time has passed.
        var withHistory = DateTimeOffset.UtcNow >= nextHistorySync;
        Inbox box;
        try { box = await connection.LoadInbox(withHistory, lifetime.Token); }
        catch (Exception error) when (!lifetime.IsCancellationRequested)
        {
            // A failed load marks the window offline and rethrows; a cancellation caused by
            // closing the window skips this.
            online = false;
            syncProblem = error.Message;
            throw;
        }
        // A pairing made while the inbox loaded owns the window now.
        if (connection != api) return;
        online = true;
        syncProblem = null;
        if (withHistory)
        {
            // The next history load is scheduled only after a successful one, two minutes later.
            nextHistorySync = DateTimeOffset.UtcNow.AddMinutes(2);
            foreach (var transfer in box.RecentTransfers ?? []) state.Remember(transfer);
            state.Save();
        }
        // Drafts belong to one company and driver.
        if (inbox is { } old && (old.Company != box.Company || old.Driver != box.Driver)) replyDrafts.Clear();
        // The previously selected dispatch stays selected by id if it is still there; otherwise
        // the first dispatch is selected.
        var selected = (jobs.SelectedItem as Dispatch)?.Id;
        inbox = box;
        jobs.BeginUpdate();
        jobs.Items.Clear();
        jobs.Items.AddRange(box.Dispatches);
        jobs.SelectedItem = box.Dispatches.FirstOrDefault(d => d.Id == selected) ?? box.Dispatches.FirstOrDefault();
        jobs.EndUpdate();
        if (inboxNotifications.Observe(box) is { } notice)
        {
            PlayNotification(state.NotificationSound, state.AudioOutputId, false);
            overlay.ShowNotification(notice);
        }
        // A pending action error on the laptop is cleared by the first successful round after the
        // action.
        if (actionAwaitingRefresh)
        {
            actionAwaitingRefresh = false;
            laptop.SetActionError(null);
        }
        ControlsState();
        await spool.Send(connection, state.Save, lifetime.Token);
        // Preparations are kept until the dashboard took them, and only this company's are sent.
        var company = box.Company + "/";
        foreach (var pending in state.PendingPreparations.Where(p => p.Key.StartsWith(company, StringComparison.Ordinal)).ToArray())
        {
            // Keys have the form company/dispatch id; each entry is removed and saved only after
            // its post returns, so entries not yet posted stay pending for a later sync.
            await connection.Post($"dispatches/{pending.Key[company.Length..]}/preparation", pending.Value, lifetime.Token);
            state.PendingPreparations.Remove(pending.Key);
            state.Save();
        }
        // A fuel check starts only when none is already running and is not awaited.
        if (box.FuelTotalsSupported && !checkingFuel) _ = CheckFuel(connection);
        CheckQuickSaveSession(connection, box);
    }

    private void CheckQuickSaveSession(Connection connection, Inbox box)
    {
        // A company id of 0 gives no account to tie QuickSave work to.
        if (box.Company == 0) return;
        // Tickets, receipts and catalogs belong to one connection, company and driver.
        if (quickSaveAccount != (connection, box.Company, box.Driver))
        {
            StopQuickSaveSession();
            quickSaveAccount = (connection, box.Company, box.Driver);
            quickSaveSession = new();
        }
        var session = quickSaveSession!.Token;
        // Catalogs sync per game: ETS2 always, ATS only when the connection supports it, and only
        // when no sync for that game is running and its next time has come.
        foreach (var (game, sync) in catalogs)
            if ((game == QuickSaveGame.Ets2 || connection.SupportsAtsQuickSave) && sync.Work == null && DateTimeOffset.UtcNow >= sync.Next)
                _ = SyncQuickSaveCatalog(connection, game, sync, session);
        var scope = QuickSaveScope(box);
        // Only one receipt upload runs at a time. It sends this account's tickets that have a
        // written receipt and are not yet acknowledged.
        if (receiptUpload.IsCompleted)
            receiptUpload = ReportReceipts(connection, state.QuickSaveTickets.Where(t => t.Key.StartsWith(scope, StringComparison.Ordinal))
                .Select(t => t.Value).Where(t => HasQuickSaveReceipt(t) && quickSaveReceipts.ContainsKey(t.Key) && !acknowledgedReceipts.Contains(t.Key)).ToArray(), session);
        foreach (var d in box.Dispatches.Where(d => d.IsQuickSave && d.QuickSaveStatus == "pending"))
        {
            var key = QuickSaveKey(box, d.Id);
            // Skipped while any ticket is being worked on, or when the ticket is missing, not
            // armed, for an unknown or different game, or already has a receipt.
            if (workingTicket != null || !state.QuickSaveTickets.TryGetValue(key, out var ticket) || !ticket.Armed ||
                QuickSaveGame.From(ticket.Game) is not { } game || game != QuickSaveGame.From(d.Game) || HasQuickSaveReceipt(ticket)) continue;
            using var process = TicketProcess(ticket, game);
            // Work starts only when TicketProcess returns a process; that process is disposed when
            // this iteration ends.
            if (process != null) StartQuickSaveWork(connection, box, d, key, ticket, session);
        }
    }

    /// <summary>A refused report stays unacknowledged, and the next sync sends it again.</summary>
    private async Task ReportReceipts(Connection connection, QuickSaveTicket[] tickets, CancellationToken session)
    {
        foreach (var ticket in tickets)
        {
            try
            {
                await connection.ReportQuickSave(ticket, session);
                // Acknowledged keys are excluded from later uploads; a failed report leaves its
                // key out of the set.
                acknowledgedReceipts.Add(ticket.Key);
            }
            catch (Exception) { if (session.IsCancellationRequested) return; }
        }
    }

    private async Task WatchQuickSave(Connection connection, Inbox box, Dispatch d, string key, QuickSaveTicket ticket,
        CancellationToken ct, CancellationTokenSource linked)
    {
        var game = QuickSaveGame.For(ticket.Game);
        try
        {
            // The dashboard's pending job supplies route, urgency, unit count and cargo; if there
            // is none, the watch ends without a receipt.
            var job = await connection.PendingQuickSave(d.Id, box.Company, box.Driver, game, linked.Token);
            if (job == null) return;
            ticket = ticket with { Route = job.Route, Urgency = job.Urgency, UnitCount = job.UnitCount, GameCargo = job.GameCargo };
            // Stored as workingTicket, which keeps CheckQuickSaveSession from starting a second
            // watch.
            state.QuickSaveTickets[key] = workingTicket = ticket;
            state.Save();
            await QuickSaveAdapter.Watch(ticket, state.QuickSaveDirectory, () =>
            {
                // Runs when the adapter starts waiting, so the window and the overlay show which
                // dispatch awaits a QuickSave.
                waitingDispatch = d.Id;
                overlay.ShowNotification("Warte auf QuickSave … Jetzt in " + game.Name + " schnellspeichern.", game);
                ControlsState();
            }, linked.Token);
            // The receipt is recorded before the report, so if the report fails, ReportReceipts
            // can retry it from the session.
            quickSaveReceipts[ticket.Key] = QuickSaveAdapter.Receipt(state.QuickSaveDirectory, ticket)!;
            // A successful receipt clears any earlier problem text for this dispatch.
            quickSaveProblems.Remove(d.Id);
            await connection.ReportQuickSave(ticket, linked.Token);
            acknowledgedReceipts.Add(ticket.Key);
            overlay.ShowNotification("QuickSave bereit. Jetzt in " + game.Name + " schnellladen.", game);
        }
        catch (Exception error)
        {
            // A written receipt that the dashboard has not confirmed yet is retried by the session.
            if (!linked.IsCancellationRequested && !quickSaveReceipts.ContainsKey(ticket.Key)) quickSaveProblems[d.Id] = error.Message;
        }
        finally
        {
            // A stopped session already reset these, possibly for a newer account.
            if (!ct.IsCancellationRequested)
            {
                workingTicket = null;
                waitingDispatch = requestedDispatch = null;
                quickSaveWork = null;
            }
            // linked is disposed on every path.
            linked.Dispose();
            // Control states are refreshed unless the window is already disposed.
            if (!IsDisposed) ControlsState();
        }
    }
}
