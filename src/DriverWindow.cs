/*
 * Runs the driver's main window. It pairs with a dashboard server, shows accepted dispatches next
 * to the live route from the game telemetry spool, keeps a transfer history, and holds settings
 * for the connection, overlay shortcuts, notification audio and QuickSave folders. The constructor
 * loads LocalState, builds both pages, wires every button and overlay callback, and starts a
 * five-second timer that calls Sync through Run. Run lets one action run at a time through the
 * busy flag and sends its errors to a feedback label. ControlsState then redraws every label and
 * button from the shared fields: inbox, online, signal, the selected job and the QuickSave
 * dictionaries. QuickSave tickets live in state under an address|company|driver|id key, and
 * StopQuickSaveSession clears all per-session caches when the account changes or the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace FahrerApp;

internal sealed partial class DriverWindow : Form
{
    /// <summary>
    /// Window palette: Canvas is the page background, Surface the cards, FieldColor inputs and
    /// secondary buttons, ActionColor and Accent primary buttons and highlights, Green confirmed
    /// states, and Muted secondary text.
    /// </summary>
    private static readonly Color Canvas = Color.FromArgb(15, 27, 38);
    private static readonly Color Surface = Color.FromArgb(26, 42, 56);
    private static readonly Color FieldColor = Color.FromArgb(15, 30, 43);
    private static readonly Color Ink = Color.FromArgb(242, 246, 249);
    private static readonly Color Muted = Color.FromArgb(183, 199, 212);
    private static readonly Color Line = Color.FromArgb(64, 85, 102);
    private static readonly Color Accent = Color.FromArgb(255, 151, 176);
    private static readonly Color ActionColor = Color.FromArgb(158, 49, 80);
    private static readonly Color Green = Color.FromArgb(135, 226, 181);
    /// <summary>
    /// Persistent settings loaded from the data folder; every handler that changes it calls Save
    /// and, where shown, restores the previous values if Save throws.
    /// </summary>
    private readonly LocalState state;
    /// <summary>
    /// Cancelled in FormClosing; every network call takes its token, and Run and CheckFuel treat
    /// the resulting cancellation as a silent exit, not as an error.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TelemetryReader spool;
    private readonly DispatcherLaptop laptop;
    private readonly GameOverlayHost overlay;
    private readonly TextBox address = new() { Dock = DockStyle.Fill };
    private readonly TextBox token = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly ComboBox jobs = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label connectionStatus = TextLabel();
    private readonly Label details = TextLabel();
    private readonly Label feedback = TextLabel();
    private readonly Button pair = new() { Text = "Verbinden", AutoSize = true };
    private readonly Button refresh = new() { Text = "Aktualisieren", AutoSize = true };
    private readonly Button watch = new() { Text = "Auftrag verfolgen", AutoSize = true };
    private readonly Button prepare = new() { Text = "Lokalen Spielstand vorbereiten …", AutoSize = true };
    /// <summary>
    /// Each tick reads the plugin signal and, when a connection exists, runs Sync through Run, so a
    /// tick that lands during another action is simply skipped.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5_000 };
    private readonly Label overlayStatus = TextLabel();
    private readonly Label fuelStatus = TextLabel();
    /// <summary>
    /// Reply drafts keyed by company, driver and message id, so a draft never shows up under
    /// another account; the Guid is sent as request_id and changes only when the text is edited, so
    /// resending unchanged text carries the same id.
    /// </summary>
    private readonly Dictionary<(int Company, int Driver, int Id), (string Text, Guid Id)> replyDrafts = [];
    private readonly Panel overviewPage = new();
    private readonly Panel settingsPage = new();
    private readonly Button overviewTab = new() { Text = "Übersicht" };
    private readonly Button settingsTab = new() { Text = "Einstellungen" };
    private readonly Label pluginStatus = TextLabel();
    private readonly Label connectionHint = TextLabel();
    private readonly Label pluginHint = TextLabel();
    private readonly Label jobTitle = TextLabel();
    private readonly Label jobState = TextLabel();
    private readonly Label nextStep = TextLabel();
    private readonly Label liveTour = TextLabel();
    private readonly Label orderHeading = TextLabel();
    private readonly Label liveDetails = TextLabel();
    private readonly Label settingsFeedback = TextLabel();
    private readonly Label bindingFeedback = TextLabel();
    private readonly Button connectShortcut = new() { Text = "Verbindung einrichten" };
    private readonly Panel recordingSlot = new() { Height = 128, Dock = DockStyle.Top, Visible = false };
    private readonly Label showValue = TextLabel();
    private readonly Label mouseValue = TextLabel();
    private readonly Button saveKeys = new() { Text = "Tasten speichern" };
    private readonly CheckBox exclusiveMouse = new() { Text = "Exklusive Laptop-Maus", AutoSize = true };
    private readonly TableLayoutPanel historyRows = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Top,
        ColumnCount = 3,
        Margin = Padding.Empty,
    };
    /// <summary>
    /// showKey and mouseKey are the saved shortcuts the overlay uses; draftShow and draftMouse hold
    /// edits on the settings page until Save, and saveKeys is enabled only while a draft differs
    /// from its saved value.
    /// </summary>
    private OverlayShortcut showKey = OverlayShortcut.Unassigned;
    private OverlayShortcut mouseKey = OverlayShortcut.Unassigned;
    private OverlayShortcut draftShow = OverlayShortcut.Unassigned;
    private OverlayShortcut draftMouse = OverlayShortcut.Unassigned;
    private readonly NotificationAudio notificationAudio = new();
    private readonly InboxNotifications inboxNotifications = new();
    private readonly ComboBox soundChoice = AudioSelect("Benachrichtigungston");
    private readonly ComboBox outputChoice = AudioSelect("Ausgabegerät");
    private readonly Label soundFeedback = TextLabel();
    private readonly Button previewSound = new() { Text = "Probehören" };
    /// <summary>
    /// Per-dispatch error text that QuickSaveNote shows before any other status; ArmQuickSave
    /// clears a dispatch's entry when it arms a ticket.
    /// </summary>
    private readonly Dictionary<int, string> quickSaveProblems = [];
    /// <summary>
    /// Receipts read from disk, cached by ticket key so HasQuickSaveReceipt reads each one only
    /// once per session.
    /// </summary>
    private readonly Dictionary<Guid, QuickSaveResult> quickSaveReceipts = [];
    private readonly HashSet<Guid> acknowledgedReceipts = [];
    /// <summary>
    /// Ticket keys whose receipt could not be read, mapped to the error message; such tickets still
    /// count as having a receipt.
    /// </summary>
    private readonly Dictionary<Guid, string> rejectedReceipts = [];
    /// <summary>
    /// Exactly one catalog sync record per supported game; BuildQuickSaveSettings walks this
    /// dictionary, so each entry gets its own settings card and status label.
    /// </summary>
    private readonly Dictionary<QuickSaveGame, CatalogSync> catalogs = new()
    {
        [QuickSaveGame.Ets2] = new(),
        [QuickSaveGame.Ats] = new(),
    };
    private Connection? api;
    private Inbox? inbox;
    /// <summary>
    /// Set by Run while an action is in progress; ControlsState uses it to disable the buttons, and
    /// Run refuses to start a second action while it is set.
    /// </summary>
    private bool busy;
    private bool online;
    /// <summary>
    /// Set when an action reached the dashboard but the next refresh failed, so the view may show
    /// stale data until a later sync.
    /// </summary>
    private bool actionAwaitingRefresh;
    /// <summary>
    /// Assigned in BuildLayout, which the constructor calls before any code path can reach
    /// ControlsState.
    /// </summary>
    private TableLayoutPanel liveCard = null!;
    private bool checkingFuel;
    /// <summary>
    /// Snapshot of the transfers last drawn; RefreshTransfers compares against it so the history
    /// table is rebuilt only when state.Transfers changed.
    /// </summary>
    private Transfer[]? shownTransfers;
    private string? expandedTransfer;
    /// <summary>
    /// Reset to default on pairing, on a manual refresh and after the fuel journal changes state.
    /// </summary>
    private DateTimeOffset nextHistorySync;
    private GameSignal? signal;
    private bool settingsOpen;
    /// <summary>
    /// Current sync error text; connectionHint shows it, and Run skips writing the same message
    /// into feedback a second time.
    /// </summary>
    private string? syncProblem;
    private CancellationTokenSource? quickSaveSession;
    /// <summary>
    /// Linked source for the running QuickSave watch; cancelling it stops that watch alone, as the
    /// SimulatorFocused handler does when another game takes focus.
    /// </summary>
    private CancellationTokenSource? quickSaveWork;
    private (Connection Api, int Company, int Driver)? quickSaveAccount;
    /// <summary>
    /// The one ticket being worked on; StartQuickSaveWork and ArmQuickSave refuse a second ticket
    /// while this is set.
    /// </summary>
    private QuickSaveTicket? workingTicket;
    /// <summary>
    /// waitingDispatch selects the "press quicksave now" hint, and requestedDispatch marks the
    /// dispatch whose work was started, which CanArmQuickSave then refuses to arm again.
    /// </summary>
    private int? waitingDispatch;
    private int? requestedDispatch;
    /// <summary>
    /// Placeholder for the receipt upload task, reset to a completed task when the session stops.
    /// </summary>
    private Task receiptUpload = Task.CompletedTask;

    internal DriverWindow(string? dataDirectory = null)
    {
        // An explicit data directory overrides the default folder; the same folder feeds both
        // LocalState and the telemetry spool below.
        var folder = dataDirectory ?? LocalState.Folder;
        state = LocalState.Load(folder);
        showKey = OverlayShortcut.FromStored(state.LaptopShortcut);
        mouseKey = OverlayShortcut.FromStored(state.MouseShortcut);
        // When both stored shortcuts are the same assigned combination, the mouse shortcut is
        // dropped, so one key press never toggles the laptop and mouse mode together.
        if (showKey != OverlayShortcut.Unassigned && showKey == mouseKey)
            mouseKey = OverlayShortcut.Unassigned;
        // Drafts start equal to the saved keys, so RefreshBindings starts with the save button
        // disabled and no pending-change hint.
        draftShow = showKey;
        draftMouse = mouseKey;
        BuildLayout();
        RefreshBindings();
        // Read and accept requests from the laptop overlay go through DeviceAction, so they share
        // Run's single-action gate and error reporting.
        laptop = new(id => DeviceAction(id, DispatcherAction.Read), id => DeviceAction(id, DispatcherAction.Accept));
        overlay = new(laptop, showKey, mouseKey, text =>
        {
            // Only overlay messages starting with "Tastenkombination" are shown; any other text
            // empties and hides the status label.
            overlayStatus.Text = text.StartsWith("Tastenkombination", StringComparison.Ordinal) ? text : "";
            overlayStatus.Visible = overlayStatus.Text.Length > 0;
        });
        overlay.ExclusiveMouse = state.ExclusiveLaptopMouse;
        exclusiveMouse.CheckedChanged += (_, _) =>
        {
            // Returning when the box already matches state also ends the second event raised when
            // the catch block below sets Checked back.
            var wanted = exclusiveMouse.Checked;
            if (wanted == state.ExclusiveLaptopMouse) return;
            var previous = state.ExclusiveLaptopMouse;
            state.ExclusiveLaptopMouse = wanted;
            try
            {
                // The setting is persisted before it reaches the overlay, so a failed Save leaves
                // the overlay unchanged and both state and checkbox are rolled back.
                state.Save();
                overlay.ExclusiveMouse = wanted;
            }
            catch (Exception error)
            {
                state.ExclusiveLaptopMouse = previous;
                exclusiveMouse.Checked = previous;
                bindingFeedback.Text = error.Message;
                bindingFeedback.Visible = true;
            }
        };
        laptop.ReplyRequested += ReplyToMessage;
        laptop.PreparationRequested += id => DeviceAction(id, DispatcherAction.Prepare);
        // Reload slots are looked up with the same "company/dispatch" key that WriteSlot stores
        // them under.
        laptop.ReloadSlotName = id => state.ReloadSlots.GetValueOrDefault($"{inbox?.Company}/{id}");
        laptop.QuickSaveNote = QuickSaveNote;
        laptop.CanArmQuickSave = CanArmQuickSave;
        // When a different simulator gains focus than the game of the ticket in progress, the
        // running QuickSave work is cancelled.
        overlay.SimulatorFocused += name =>
        {
            var ticket = workingTicket;
            if (ticket != null && QuickSaveGame.For(ticket.Game).ProcessName != name)
                quickSaveWork?.Cancel();
        };
        laptop.DeleteRequested += (id, through) => DeviceAction(id, DispatcherAction.Delete, through);
        // Leaving the window closes any open shortcut recorder, so a key capture never stays armed
        // in the background.
        Deactivate += (_, _) => EndRecording();
        laptop.SavingBindings += Save;
        saveKeys.Click += (_, _) =>
        {
            // The recorder is closed before saving so its view is disposed before the overlay
            // receives the new keys; Save returns an error text or null.
            EndRecording();
            var error = Save(draftShow, draftMouse);
            if (error != null) { bindingFeedback.Text = error; bindingFeedback.Visible = true; }
        };
        address.Text = state.Address;
        token.Text = state.Token();
        spool = new(Path.Combine(folder, "telemetry"), state);
        overlayStatus.Visible = fuelStatus.Visible = false;
        // A connection is built at startup only when a token is stored; an ArgumentException from
        // Connection is shown on the settings page and api stays null.
        if (token.Text.Length > 0)
            try { api = new(state.Address, token.Text); }
            catch (ArgumentException error) { settingsFeedback.Text = error.Message; }

        // Pairing first fetches the inbox with a fresh connection and keeps nothing on failure,
        // disposing the candidate; only after success are the credentials saved and the old
        // session, drafts and notifications cleared.
        pair.Click += async (_, _) => await Run(async () =>
        {
            Connection? candidate = new(address.Text, token.Text);
            Inbox loaded;
            try { loaded = await candidate.GetInbox(lifetime.Token); }
            catch { candidate.Dispose(); throw; }
            state.Pair(address.Text.Trim(), token.Text.Trim());
            state.Save();
            StopQuickSaveSession();
            laptop.UpdateInbox(null, false, true);
            inboxNotifications.Reset();
            replyDrafts.Clear();
            // The old connection is disposed only after the new inbox loaded, and the history sync
            // time is reset so the next Sync fetches history right away.
            api?.Dispose(); api = candidate; inbox = loaded; online = true; nextHistorySync = default; fuelStatus.Visible = false;
            feedback.Text = ""; settingsFeedback.Text = "Verbindung gespeichert.";
            actionAwaitingRefresh = false; laptop.SetActionError(null);
            await Sync();
        });
        // A manual refresh resets the history sync time before syncing.
        refresh.Click += async (_, _) => await Run(async () => { nextHistorySync = default; await Sync(); });
        timer.Tick += async (_, _) =>
        {
            ReadPluginStatus();
            // With no connection the tick only redraws, so the plugin status still updates while
            // unpaired.
            if (api != null) await Run(Sync);
            else ControlsState();
        };
        watch.Click += async (_, _) => await Run(async () =>
        {
            var job = Selected();
            // Marks the selected dispatch as watched by posting an empty JSON object; Selected
            // throws if nothing is chosen, and Run shows that message.
            await api!.Post($"dispatches/{job.Id}/watch", "{}", lifetime.Token);
            feedback.Text = $"Auftrag #{job.Id} wird verfolgt. Die App wartet, bis du die passende Tour im Spiel annimmst.";
            await Sync();
        });
        prepare.Click += async (_, _) => await Run(Prepare);
        jobs.SelectedIndexChanged += (_, _) => ControlsState();
        // Closing stops the timer and cancels lifetime first, so awaits still running end through
        // cancellation before FormClosed disposes audio, overlay, timer and connection.
        FormClosing += (_, _) => { timer.Stop(); lifetime.Cancel(); StopQuickSaveSession(); };
        FormClosed += (_, _) => { notificationAudio.Dispose(); overlay.Dispose(); timer.Dispose(); api?.Dispose(); };
        // The first render and sync happen once the window is visible, and the timer starts only
        // then.
        Shown += async (_, _) => { ReadPluginStatus(); ControlsState(); timer.Start(); if (api != null) await Run(Sync); };
    }

    /// <summary>
    /// Throws with a user-facing message, which Run places in the feedback label.
    /// </summary>
    private Dispatch Selected() => jobs.SelectedItem as Dispatch ?? throw new InvalidOperationException("Auftrag auswählen.");
    private void ReplyToMessage(int id)
    {
        var connection = api;
        // Replies need an online connection and a company inbox with replies enabled; the
        // connection and inbox are captured so the send can notice an account change.
        if (connection is null || !online || inbox is not { Company: > 0, RepliesSupported: true } box) return;
        var message = box.Messages?.FirstOrDefault(m => m.Id == id);
        if (message is null) return;
        var key = (box.Company, box.Driver, id);
        // A missing draft starts empty with a new request id.
        var draft = replyDrafts.GetValueOrDefault(key, (Text: "", Id: Guid.NewGuid()));
        laptop.BeginReply(message, draft.Text, text =>
        {
            // Each edit replaces the captured draft with a new request id, and an empty text
            // removes the stored draft.
            draft = (text, Guid.NewGuid());
            if (text.Length == 0) replyDrafts.Remove(key);
            else replyDrafts[key] = draft;
        }, async body =>
        {
            // The send is refused if pairing changed the connection or the inbox now belongs to
            // another company or driver since the reply view opened.
            if (connection != api || inbox?.Company != box.Company || inbox.Driver != box.Driver)
                throw new InvalidOperationException("Dein Firmenzugang hat sich geändert.");
            var reference = draft.Id;
            await connection.Post($"messages/{id}/reply", JsonSerializer.Serialize(
                new { body, request_id = reference.ToString() }), lifetime.Token);
            // The draft is removed only if its id still equals the one just sent, so an edit made
            // while the post was in flight is kept.
            if (replyDrafts.TryGetValue(key, out var current) && current.Id == reference)
                replyDrafts.Remove(key);
            // The refresh is started without awaiting and is skipped after a re-pair or while
            // closing.
            if (connection == api && !lifetime.IsCancellationRequested) _ = Run(Sync);
        });
    }

    private enum DispatcherAction { Read, Accept, Prepare, Delete }
    /// <summary>
    /// async void because it is called from overlay callbacks; all the work runs inside Run with
    /// overlayAction set, so failures also appear on the laptop overlay.
    /// </summary>
    private async void DeviceAction(int id, DispatcherAction action, int through = 0) =>
        await Run(async () =>
        {
            // Personal inboxes (company not positive), offline state and an unpaired app ignore
            // laptop actions.
            if (api == null || !online || inbox is not { Company: > 0 }) return;
            if (action is DispatcherAction.Accept or DispatcherAction.Prepare)
            {
                if (action == DispatcherAction.Accept)
                {
                    var offer = inbox.Offers?.FirstOrDefault(o => o.Id == id);
                    if (offer is null) return;
                    // For a pending QuickSave offer the ticket is armed before the accept is
                    // posted, so an arming error stops the accept; the process handle from
                    // ProcessFor is disposed either way.
                    if (offer.QuickSaveStatus == "pending")
                    {
                        var game = QuickSaveGame.For(offer.Game);
                        var process = overlay.ProcessFor(game.Id);
                        try { ArmQuickSave(inbox, id, game, process); }
                        finally { process?.Dispose(); }
                    }
                    await api.Post($"dispatches/{id}/accept", "{}", lifetime.Token);
                }
                laptop.SetActionError(null);
                Inbox current;
                // The inbox is fetched again after accepting; if the network fails here the accept
                // already went through, so the view is marked stale and the message says so.
                try { current = await api.GetInbox(lifetime.Token); }
                catch (HttpRequestException)
                {
                    actionAwaitingRefresh = true;
                    throw new InvalidOperationException($"Firmenauftrag #{id} angenommen. Sobald die Verbindung wieder da ist, unter „Angenommen“ erneut vorbereiten.");
                }
                // Refuses to continue if the refetched inbox belongs to another company or driver.
                if (current.Company != inbox.Company || current.Driver != inbox.Driver)
                    throw new InvalidOperationException("Dein Firmenzugang hat gewechselt. Posteingang aktualisieren.");
                inbox = current;
                laptop.UpdateInbox(inbox, true, true);
                var dispatch = current.Dispatches?.FirstOrDefault(d => d.Id == id) ??
                    throw new InvalidOperationException("Der Auftrag gehört nicht mehr zu deinen angenommenen Aufträgen.");
                if (dispatch.IsQuickSave)
                {
                    // A QuickSave dispatch is armed again on an explicit Prepare, but on Accept
                    // only when no ticket is stored yet under its key.
                    if (action == DispatcherAction.Prepare ||
                        !state.QuickSaveTickets.ContainsKey(QuickSaveKey(current, id)))
                    {
                        var game = QuickSaveGame.For(dispatch.Game);
                        var process = overlay.ProcessFor(game.Id);
                        try { ArmQuickSave(current, id, game, process); }
                        finally { process?.Dispose(); }
                    }
                    laptop.ShowPreparation(id, null);
                    CheckQuickSaveSession(api, current);
                    await Sync();
                    return;
                }
                // A regular dispatch gets a save slot written right away, using the start time of
                // the running game process; any error is added to the "accepted" message on both
                // feedback and overlay.
                laptop.ShowPreparation(id, "Firmenauftrag angenommen. Spielstand wird vorbereitet …");
                try
                {
                    if (!dispatch.CanPrepare) throw new InvalidOperationException("Für diese Route unterstützt das Dashboard keine Spielstandvorbereitung.");
                    await WriteSlot(dispatch, null, overlay.ProcessStartFor(dispatch.Game));
                    laptop.ShowPreparation(id, null);
                }
                catch (Exception error) when (!lifetime.IsCancellationRequested)
                {
                    feedback.Text = $"Firmenauftrag #{id} angenommen. {error.Message}";
                    laptop.ShowPreparation(id, feedback.Text);
                }
                // A network failure during the follow-up sync is replaced with a retry note; other
                // exceptions still reach Run.
                try { await Sync(); } catch (HttpRequestException) { feedback.Text = "Dashboard zurzeit nicht erreichbar. Die Fahrer-App wiederholt den Abgleich."; }
                return;
            }
            var old = inbox.Messages?.FirstOrDefault(m => m.Id == id);
            // Picks the endpoint: read only for an unread message, marking up to its last reply id
            // (0 when there are none); delete only when the message exists and the inbox supports
            // deletion, up to the reply id the caller passed. Any other case yields an empty path
            // and nothing is sent.
            var (path, body) = action switch
            {
                DispatcherAction.Read when old?.Unread == true =>
                    ($"messages/{id}/read", JsonSerializer.Serialize(new { through_reply_id = old.Replies?.LastOrDefault()?.Id ?? 0 })),
                DispatcherAction.Delete when old is not null && inbox.DeleteSupported =>
                    ($"messages/{id}/delete", JsonSerializer.Serialize(new { through_reply_id = through })),
                _ => ("", "")
            };
            if (path.Length == 0) return;
            actionAwaitingRefresh = false;
            laptop.SetActionError(null);
            await api.Post(path, body, lifetime.Token);
            if (action == DispatcherAction.Delete)
                replyDrafts.Remove((inbox.Company, inbox.Driver, id));
            // The post already succeeded, so a failed sync is reported as saved with the refresh
            // pending instead of as a failure.
            try { await Sync(); }
            catch (Exception error) when (!lifetime.IsCancellationRequested)
            {
                actionAwaitingRefresh = true;
                laptop.SetActionError("Im Dashboard gespeichert. Die Ansicht wird bei der nächsten Verbindung aktualisiert.");
                feedback.Text = $"Dispatcher gespeichert · Aktualisierung ausstehend · {error.Message}";
            }
        }, true);

    /// <summary>
    /// Redraws the whole window from the shared fields; Run calls it before and after every action,
    /// so it has to be cheap to repeat.
    /// </summary>
    private void ControlsState()
    {
        RefreshTransfers();
        var job = jobs.SelectedItem as Dispatch;
        laptop.UpdateInbox(inbox, online, busy);
        pair.Enabled = !busy;
        refresh.Enabled = !busy && api != null;
        // The job picker appears only with more than one accepted dispatch.
        jobs.Enabled = jobs.Items.Count > 1 && !busy;
        jobs.Visible = jobs.Items.Count > 1;
        // Watching is offered for dispatches that are not pending QuickSave, not watched yet and
        // not already matched by the live game route.
        watch.Visible = job != null && job.QuickSaveStatus != "pending" && job.Watching == 0 && !ShowsLiveRoute(job);
        watch.Enabled = !busy && online;
        // QuickSave jobs show the prepare button only while they can be armed, regular jobs only
        // when the dashboard allows preparation.
        prepare.Visible = job != null && (job.IsQuickSave ? CanArmQuickSave(job) : job.CanPrepare) && !ShowsLiveRoute(job);
        prepare.Enabled = !busy && online;
        connectShortcut.Visible = api == null;
        // Status order: no connection, online, no sync error yet (still checking), otherwise
        // offline.
        connectionStatus.Text = api == null ? "Nicht eingerichtet" : online ? "Verbunden" : syncProblem == null ? "Verbindung wird geprüft" : "Offline";
        connectionStatus.ForeColor = online ? Green : Muted;
        connectionHint.Text = api == null ? "Server und Token in den Einstellungen hinterlegen." :
            !online ? syncProblem ?? "Dashboard wird abgefragt." :
            inbox?.Scope == "personal" ? "Persönliches Fahrtenbuch" : "Firmenzugang";
        pluginStatus.Text = signal == null ? "Kein aktuelles Signal" : signal.Game.ToUpperInvariant() + " verbunden";
        pluginStatus.ForeColor = signal == null ? Muted : Green;
        pluginHint.Text = signal == null ? "Wartet auf ETS2 oder ATS." :
            $"Letztes Signal um {signal.At.LocalDateTime:T}{(signal.Paused ? " · Spiel pausiert" : "")}";
        var detectedRoute = signal?.Route;
        // The live route takes over the main card when no job is selected and the game reports a
        // route, or when the selected job is watched and matches that route.
        var showDetectedRoute = job == null && detectedRoute != null || ShowsLiveRoute(job);
        if (showDetectedRoute || job != null)
        {
            // With a job selected its route is used; the detected route applies only when no job
            // is selected, and for a matching watched job both routes are equal.
            var route = (job?.GameRoute ?? detectedRoute)!;
            var game = showDetectedRoute ? signal!.Game : job!.Game;
            var names = DispatchNames.For(game);
            jobTitle.Text = names.Route(route);
            details.Text = names.Cargo(route) + "   ·   " + names.Depots(route);
            var marketLabel = job == null ? game.ToUpperInvariant() :
                $"#{job.Id} · {game.ToUpperInvariant()} · {(job.Market == "cargo" ? "Eigener Auflieger" : "Gestellter Auflieger")}";
            // A QuickSave job shows its QuickSave status and the note from QuickSaveNote instead
            // of the save-slot instructions.
            if (job is { IsQuickSave: true } && !showDetectedRoute)
            {
                jobState.Text = marketLabel + "   ·   " + (job.QuickSaveStatus == "injected" ? "Im QuickSave eingetragen" : "In der Firma angenommen");
                nextStep.Text = QuickSaveNote(job);
                prepare.Text = "Auf QuickSave warten"; prepare.BackColor = ActionColor;
            }
            else
            {
                // A stored reload slot name counts as prepared even if the dashboard reports no
                // preparation time.
                var legacyPath = job == null ? null : state.ReloadSlots.GetValueOrDefault($"{inbox?.Company}/{job.Id}");
                var ready = job?.PreparedAt != null || legacyPath != null;
                jobState.Text = marketLabel + "   ·   " +
                    (showDetectedRoute ? "Tour im Spiel aktiv" :
                     ready ? "Spielstand vorbereitet" :
                     job!.Watching != 0 ? "Zur Beobachtung vorgemerkt" :
                     "In der Firma angenommen");
                var offerTab = job?.Market == "cargo" ? "Frachtmarkt" : "Frachtaufträge";
                // Hints are tried in order: live tour, reload slot to load, prepared without a
                // local slot, can be prepared, otherwise pick the offer in the game.
                nextStep.Text = showDetectedRoute ? "Fahre zum Ziel und liefere die Fracht im Spiel ab." :
                    legacyPath != null ? $"Öffne in {game.ToUpperInvariant()} „Spiel laden“ und lade „{legacyPath}“ einmal. Nimm die Fracht am Startdepot unter „{offerTab}“ an." :
                    ready ? job!.CanPrepare ? "Für diesen PC ist kein bestätigter Ladeplatz hinterlegt. Wähle „Erneut vorbereiten“, um einen passenden Speicherplatz zu erhalten." : "Prüfe am Startdepot die Angebote unter „" + offerTab + "“." :
                    job!.CanPrepare ? "Speichere lokal im Spiel" + (job.Market == "cargo" ? " mit angehängtem, passendem Auflieger" : "") + ". Wähle anschließend „Spielstand vorbereiten“ und den frisch gespeicherten Spielstand." :
                    "Wähle das passende Angebot im Spiel unter „" + offerTab + "“. Die Fahrer-App kann diese Tour beobachten.";
                prepare.Text = ready ? "Erneut vorbereiten …" : "Spielstand vorbereiten …";
                prepare.BackColor = ready ? FieldColor : ActionColor;
            }
        }
        else
        {
            jobTitle.Text = api == null || inbox == null ? "Kein Auftrag geladen" :
                inbox.Scope == "personal" ? "Keine aktive Spieltour" : "Kein angenommener Firmenauftrag";
            details.Text = "";
            jobState.Text = "";
            nextStep.Text = api == null ? "Öffne die Einstellungen und verbinde die Fahrer-App mit deinem Dashboard." :
                !online ? "Prüfe die Dashboard-Verbindung. Die App versucht den Abgleich automatisch erneut." :
                inbox?.Scope == "personal" ? "Nimm eine freie Tour in ETS2 oder ATS an." :
                "Firmenangebote kannst du im Dashboard oder im Dispatcher-Laptop annehmen.";
        }
        details.Visible = details.Text.Length > 0;
        jobState.Visible = jobState.Text.Length > 0;
        // The extra live card shows only when the game reports a route but the main card shows a
        // dispatch, so both stay visible and the heading changes to list accepted dispatches.
        var active = !showDetectedRoute && detectedRoute != null;
        if (active)
        {
            var names = DispatchNames.For(signal!.Game);
            liveTour.Text = names.Route(detectedRoute!);
            liveDetails.Text = $"{signal.Game.ToUpperInvariant()} · {names.Cargo(detectedRoute!)} · {names.Depots(detectedRoute!)}";
        }
        liveCard.Visible = active;
        orderHeading.Text = active ? "Angenommene Firmenaufträge" : "Aktueller Auftrag";
        // Marks the job details as the last dashboard state while offline.
        if (job != null && !online) jobState.Text += " · Letzter Dashboard-Stand";
        feedback.Visible = feedback.Text.Length > 0;
        settingsFeedback.Visible = settingsFeedback.Text.Length > 0;
    }

    /// <summary>
    /// True when the dispatch is watched and the game reports the same route for the same game,
    /// compared without regard to case, so "ETS2" matches "ets2".
    /// </summary>
    private bool ShowsLiveRoute(Dispatch? d) =>
        d is { Watching: not 0 } && signal?.Route == d.GameRoute &&
        signal.Game.Equals(d.Game, StringComparison.OrdinalIgnoreCase);

    private void ReadPluginStatus()
    {
        // Read and permission errors on the spool are treated as no signal, which the plugin card
        // shows as "Kein aktuelles Signal".
        try { signal = spool.ReadSignal(); }
        catch (IOException) { signal = null; }
        catch (UnauthorizedAccessException) { signal = null; }
    }

    private async Task Run(Func<Task> action, bool overlayAction = false)
    {
        // One action at a time: a call made while busy or closing returns at once and is dropped,
        // not queued.
        if (busy || lifetime.IsCancellationRequested) return;
        busy = true; ControlsState();
        try { await action(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            // Errors go to the settings page while it is open, otherwise to the overview, unless
            // the message equals the sync problem already shown as the connection hint.
            if (settingsOpen) settingsFeedback.Text = error.Message;
            else if (error.Message != syncProblem) feedback.Text = error.Message;
            if (overlayAction) laptop.SetActionError(error.Message);
        }
        finally { busy = false; if (!IsDisposed) ControlsState(); }
    }

    private async Task CheckFuel(Connection connection)
    {
        // Marks the fuel journal sync as running for the duration of this method.
        checkingFuel = true;
        string? problem = null;
        try
        {
            // The callback runs when the journal changed local state: it saves, forces the next
            // history sync and redraws the transfer list.
            problem = await FuelJournal.Sync(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), connection, state, () =>
            {
                state.Save();
                nextHistorySync = default;
                if (!lifetime.IsCancellationRequested) RefreshTransfers();
            }, lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception error) { problem = error.Message; }
        finally { checkingFuel = false; }
        // Results are dropped if the window closed or pairing swapped the connection during the
        // await.
        if (IsDisposed || lifetime.IsCancellationRequested || api != connection) return;
        RefreshTransfers();
        fuelStatus.Text = problem == null ? "" : "Tankkosten · " + problem;
        fuelStatus.Visible = problem != null;
    }

    private async Task Prepare()
    {
        var job = Selected();
        // QuickSave jobs are armed from the desktop instead of opening a file dialog.
        if (job.IsQuickSave && api != null && inbox != null && CanArmQuickSave(job))
        {
            ArmFromDesktop(inbox, job);
            CheckQuickSaveSession(api, inbox);
            return;
        }
        if (!job.CanPrepare || api == null || inbox == null) return;
        var game = job.Game.ToUpperInvariant();
        // Any game other than ATS opens the Euro Truck Simulator 2 profiles folder.
        var gameFolder = game == "ATS" ? "American Truck Simulator" : "Euro Truck Simulator 2";
        using var dialog = new OpenFileDialog
        {
            Title = "Frisch gespeicherten lokalen " + game + "-Spielstand wählen",
            Filter = game + "-Spielstand (game.sii)|game.sii",
            FileName = "game.sii",
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), gameFolder, "profiles"),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The inbox is fetched again after the dialog closes, and the job must still match on id,
        // game, route, cargo and market and still allow preparation before a slot is written.
        var current = await api.GetInbox(lifetime.Token);
        if (current.Company != inbox.Company || current.Driver != inbox.Driver || !current.Dispatches.Any(item =>
            item.Id == job.Id && item.CanPrepare && item.Game == job.Game && item.Route == job.Route &&
            item.GameCargo == job.GameCargo && item.Market == job.Market))
            throw new InvalidOperationException("Diese Disposition kann nicht mehr vorbereitet werden. Liste aktualisieren.");
        await WriteSlot(job, dialog.FileName, null);
        await Sync();
    }

    private async Task WriteSlot(Dispatch d, string? source, long? processStart)
    {
        // Save slots are tied to a company, so an inbox is required.
        if (inbox == null) throw new InvalidOperationException("Dein Firmenzugang fehlt.");
        var game = d.Game.ToUpperInvariant();
        var reference = $"{inbox.Company}/{d.Id}";
        // The slot key is the lowercase hex SHA-256 of "address|company|dispatch", 64 characters,
        // so the same dispatch on the same server always gets the same key.
        var slotKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{state.Address}|{inbox.Company}|{d.Id}"))).ToLowerInvariant();
        var slot = await SpielstandAdapter.WriteAsync(game, d.Route, source, slotKey, d.Market, d.Id, processStart, d.GameCargo);
        // The pending preparation stored under "company/dispatch" is a JSON record; cargo-market
        // dispatches add the reload and offer fields to it.
        state.PendingPreparations[reference] = d.Market == "cargo"
            ? JsonSerializer.Serialize(new
            {
                game = slot.Game.ToLowerInvariant(),
                route = slot.Route,
                market = slot.Market,
                preparation_kind = slot.PreparationKind,
                reload_id = slot.ReloadId,
                selected_offer_matches = slot.SelectedOfferMatches,
                offer_restored = slot.OfferRestored,
                game_cargo = slot.GameCargo,
            })
            : JsonSerializer.Serialize(new
            {
                game = slot.Game.ToLowerInvariant(),
                route = slot.Route,
                market = slot.Market,
                game_cargo = slot.GameCargo,
            });
        feedback.Text = $"Speicherplatz für Auftrag #{d.Id}: „{slot.Name}“. {slot.Note}".TrimEnd();
        // A reload slot is remembered unless a cargo-market save neither matched, restored nor
        // offered the cargo; in that case any older slot for this dispatch is removed.
        if (d.Market != "cargo" || slot.SelectedOfferMatches == true || slot.OfferRestored || slot.OfferAvailable)
        {
            state.ReloadSlots[reference] = slot.Name;
            feedback.Text += " In " + game + " einmal über „Spiel laden“ öffnen.";
        }
        else state.ReloadSlots.Remove(reference);
        // All state changes of this method are saved together at the end.
        state.Save();
    }

    /// <summary>
    /// Ends the QuickSave session: cancels and disposes its token source and clears every
    /// per-session cache and flag; each catalog sync is reset as well, cancelling its own work.
    /// </summary>
    private void StopQuickSaveSession()
    {
        quickSaveSession?.Cancel();
        quickSaveSession?.Dispose();
        quickSaveSession = null;
        quickSaveAccount = null;
        workingTicket = null;
        requestedDispatch = waitingDispatch = null;
        quickSaveWork = null;
        quickSaveProblems.Clear();
        quickSaveReceipts.Clear();
        acknowledgedReceipts.Clear();
        rejectedReceipts.Clear();
        receiptUpload = Task.CompletedTask;
        foreach (var sync in catalogs.Values) sync.Reset();
    }

    /// <summary>
    /// True when a receipt was rejected, is cached or now reads from disk; false only when the
    /// adapter finds no receipt.
    /// </summary>
    private bool HasQuickSaveReceipt(QuickSaveTicket ticket)
    {
        if (rejectedReceipts.ContainsKey(ticket.Key)) return true;
        if (quickSaveReceipts.ContainsKey(ticket.Key)) return true;
        try
        {
            var result = QuickSaveAdapter.Receipt(state.QuickSaveDirectory, ticket);
            if (result == null) return false;
            quickSaveReceipts[ticket.Key] = result;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            rejectedReceipts[ticket.Key] = error.Message;
            return true;
        }
    }

    /// <summary>
    /// Returns the process only if the ticket's process id still belongs to the same game with the
    /// same start second, so a reused process id is never taken for the game; the caller owns and
    /// disposes the result.
    /// </summary>
    private static Process? TicketProcess(QuickSaveTicket ticket, QuickSaveGame game)
    {
        try
        {
            var process = Process.GetProcessById(ticket.ProcessId);
            try
            {
                if (process.ProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    var startedAt = new DateTimeOffset(process.StartTime);
                    if (startedAt.ToUnixTimeSeconds() == ticket.ProcessStart)
                        return process;
                }
            }
            catch { process.Dispose(); throw; }
            process.Dispose();
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or Win32Exception) { }
        return null;
    }

    private void ArmQuickSave(Inbox box, int id, QuickSaveGame game, Process process)
    {
        // The focused process has to be the simulator the dispatch belongs to.
        if (!process.ProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Öffne den Auftrag in " + game.Name + ".");
        var key = QuickSaveKey(box, id);
        state.QuickSaveTickets.TryGetValue(key, out var existing);
        // A stored ticket for another game under the same key is refused instead of overwritten.
        if (existing != null && QuickSaveGame.From(existing.Game) != game)
            throw new InvalidDataException("Die gespeicherte Disposition gehört zu einem anderen Spiel.");
        // A ticket that already has a receipt, or whose dispatch is being worked on, is left
        // unchanged.
        if (existing != null && HasQuickSaveReceipt(existing)) return;
        if (workingTicket?.DispatchId == id) return;
        // Only one QuickSave at a time: another working ticket, or another pending dispatch with
        // an armed ticket still lacking a receipt, blocks arming this one.
        if (workingTicket != null || box.Dispatches.Any(d => d.Id != id && d.QuickSaveStatus == "pending" &&
            state.QuickSaveTickets.GetValueOrDefault(QuickSaveKey(box, d.Id)) is { Armed: true } ready &&
            !HasQuickSaveReceipt(ready)))
            throw new InvalidOperationException("Speichere zuerst für den bereits wartenden QuickSave-Auftrag.");
        // An existing ticket's key is kept so receipts cached under it stay valid; the process
        // start is stored in Unix seconds, the same unit TicketProcess compares.
        var ticket = new QuickSaveTicket(
            existing?.Key ?? Guid.NewGuid(), id, QuickSaveHome(game),
            process.Id, new DateTimeOffset(process.StartTime).ToUnixTimeSeconds(),
            (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) * 100, true, null, null, null, game.Id, null);
        state.QuickSaveTickets[key] = ticket;
        state.Save();
        quickSaveProblems.Remove(id);
    }

    private void ArmFromDesktop(Inbox box, Dispatch job)
    {
        var game = QuickSaveGame.For(job.Game);
        var processes = Process.GetProcessesByName(game.ProcessName);
        try
        {
            // Exactly one running game process is required, since with several the desktop cannot
            // tell which session is meant; every handle is disposed afterwards.
            if (processes.Length != 1)
                throw new InvalidOperationException("Öffne den Auftrag im Dispatcher-Laptop deiner " + game.Name + "-Sitzung.");
            ArmQuickSave(box, job.Id, game, processes[0]);
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    private void StartQuickSaveWork(Connection connection, Inbox box, Dispatch d,
        string key, QuickSaveTicket ticket, CancellationToken ct)
    {
        // Only one QuickSave work runs; the ticket, the requested dispatch and the linked source
        // are set before the watch starts.
        if (workingTicket != null) return;
        workingTicket = ticket;
        requestedDispatch = d.Id;
        // The linked source lets quickSaveWork be cancelled alone while cancelling ct still ends
        // it too.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        quickSaveWork = linked;
        // The watch runs without being awaited.
        _ = WatchQuickSave(connection, box, d, key, ticket, ct, linked);
    }

    private async Task SyncQuickSaveCatalog(Connection connection, QuickSaveGame game,
        CatalogSync sync, CancellationToken session)
    {
        using var work = CancellationTokenSource.CreateLinkedTokenSource(session);
        var ct = work.Token;
        // The revision is captured so results that arrive after a folder change, which bumps it,
        // are thrown away.
        var revision = sync.Revision;
        sync.Work = work;
        // The next attempt is set one minute ahead up front, so a failure retries after a minute;
        // success pushes it to fifteen minutes.
        sync.Next = DateTimeOffset.UtcNow.AddMinutes(1);
        try
        {
            var catalog = await QuickSaveAdapter.Catalog(game, QuickSaveHome(game), ct);
            ct.ThrowIfCancellationRequested();
            if (revision != sync.Revision) return;
            if (catalog == null)
            {
                sync.Status.Text = "Kein lokaler " + game.Name + "-QuickSave gefunden.";
                return;
            }
            var payload = JsonSerializer.Serialize(catalog, JsonSerializerOptions.Web);
            // The catalog is posted only when the SHA-256 of its serialized JSON differs from the
            // last upload, and the fingerprint is stored only after a successful post.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
            if (fingerprint != sync.Fingerprint)
            {
                await connection.PostJson($"api/{game.Id}/sync-catalog", payload, ct);
                ct.ThrowIfCancellationRequested();
                if (revision != sync.Revision) return;
                sync.Fingerprint = fingerprint;
            }
            sync.Status.Text = $"{catalog.Depots.Length} Depots und {catalog.Cargos.Length} Frachten abgeglichen.";
            sync.Next = DateTimeOffset.UtcNow.AddMinutes(15);
        }
        catch (Exception error)
        {
            // Errors are shown only if this run was neither cancelled nor outdated by a newer
            // revision.
            if (!ct.IsCancellationRequested && revision == sync.Revision)
                sync.Status.Text = "Katalogabgleich ausstehend. " + error.Message;
        }
        finally { if (sync.Work == work) sync.Work = null; }
    }

    /// <summary>
    /// Armable when the dispatch is pending, not already requested, and either has no stored ticket
    /// or one for the same game without a receipt.
    /// </summary>
    private bool CanArmQuickSave(Dispatch d) => d.QuickSaveStatus == "pending" &&
        inbox != null && requestedDispatch != d.Id &&
        (!state.QuickSaveTickets.TryGetValue(QuickSaveKey(inbox, d.Id), out var ticket) ||
        QuickSaveGame.From(ticket.Game) == QuickSaveGame.From(d.Game) && !HasQuickSaveReceipt(ticket));

    private string? QuickSaveNote(Dispatch d)
    {
        // Status priority: recorded problem, waiting for a quicksave, requested from the
        // dashboard, local receipt state, dashboard confirmation, otherwise a start hint.
        if (quickSaveProblems.TryGetValue(d.Id, out var problem)) return problem;
        var game = QuickSaveGame.For(d.Game);
        if (waitingDispatch == d.Id)
            return "Warte auf QuickSave. Jetzt in " + game.Name + " schnellspeichern.";
        if (requestedDispatch == d.Id)
            return "QuickSave-Auftrag wird vom Dashboard abgerufen.";
        if (inbox != null && state.QuickSaveTickets.TryGetValue(QuickSaveKey(inbox, d.Id), out var ticket) &&
            QuickSaveGame.From(ticket.Game) == game && HasQuickSaveReceipt(ticket))
        {
            if (rejectedReceipts.TryGetValue(ticket.Key, out var rejected)) return rejected;
            // A written receipt still waits for the dashboard acknowledgment before the driver is
            // told to quickload.
            if (!acknowledgedReceipts.Contains(ticket.Key))
                return "QuickSave lokal geschrieben. Warte vor dem Schnellladen auf die Dashboard-Bestätigung. Die Fahrer-App wiederholt den Abgleich.";
            // Checks whether the stored save in the ticket's home folder is still the one the
            // receipt describes.
            if (!quickSaveReceipts[ticket.Key].MatchesCurrentSave(ticket.Home))
                return "Der vorbereitete QuickSave wurde inzwischen ersetzt oder verschoben. Prüfe den Frachtmarkt am Startdepot.";
            return ("QuickSave bereit. Jetzt in " + game.Name + " schnellladen und die Fracht am Startdepot im Frachtmarkt annehmen. " + quickSaveReceipts[ticket.Key].Note).TrimEnd();
        }
        if (d.QuickSaveStatus == "injected")
            return "Das Dashboard hat den Eintrag im QuickSave bestätigt. Lade den vorbereiteten QuickSave auf dem PC, auf dem er erstellt wurde.";
        return "QuickSave-Vorbereitung für die aktuelle " + game.Name + "-Sitzung starten.";
    }

    private void BuildQuickSaveSettings(TableLayoutPanel settings)
    {
        foreach (var (game, sync) in catalogs)
            BuildQuickSaveSettings(settings, game, sync);
    }

    private void BuildQuickSaveSettings(TableLayoutPanel settings, QuickSaveGame game, CatalogSync sync)
    {
        var card = Card(settings);
        AddRow(card, Heading(game.Name + "-QuickSave", 13));
        var path = TextLabel();
        // The label shows the effective folder, which is the default when none is set.
        path.Text = QuickSaveHome(game);

        void setPath(string value)
        {
            if (game == QuickSaveGame.Ats) state.AtsHome = value;
            else state.Ets2Home = value;
        }
        void chooseFolder(string value)
        {
            // The folder cannot change while a QuickSave for this game is in progress.
            if (QuickSaveGame.From(workingTicket?.Game) == game)
            {
                sync.Status.Text = "Ändere den Ordner nach Abschluss der laufenden QuickSave-Vorbereitung.";
                return;
            }
            var previous = game == QuickSaveGame.Ats ? state.AtsHome : state.Ets2Home;
            try
            {
                var otherGame = game == QuickSaveGame.Ats ? QuickSaveGame.Ets2 : QuickSaveGame.Ats;
                // Rejects a folder equal to the other game's folder (relative path "."); an empty
                // value stands for this game's default folder.
                if (Path.GetRelativePath(QuickSaveHome(otherGame), value.Length == 0 ? game.DefaultHome : value) == ".")
                    throw new InvalidOperationException($"Dieser Ordner ist bereits für {otherGame.Name} eingestellt.");
                setPath(value);
                state.Save();
                // Invalidating the catalog forces a new scan and upload for the new folder.
                sync.Invalidate();
                path.Text = QuickSaveHome(game);
            }
            catch (Exception error)
            {
                // On any failure the previous folder is restored in state.
                setPath(previous);
                sync.Status.Text = error.Message;
            }
        }
        var choose = new Button { Text = game.Name + "-Dokumentenordner wählen …" };
        var reset = new Button { Text = "Standardordner" };
        ButtonStyle(choose); ButtonStyle(reset);
        choose.Click += (_, _) =>
        {
            using var folders = new FolderBrowserDialog
            {
                InitialDirectory = QuickSaveHome(game),
                Description = game.Name + "-Dokumentenordner mit dem Unterordner profiles auswählen",
                UseDescriptionForTitle = true,
            };
            if (folders.ShowDialog(this) == DialogResult.OK) chooseFolder(folders.SelectedPath);
        };
        // The reset button stores an empty path, which QuickSaveHome turns into the default
        // folder.
        reset.Click += (_, _) => chooseFolder("");
        AddRow(card, path);
        AddRow(card, Actions(choose, reset));
        AddRow(card, sync.Status);
    }
    private string QuickSaveHome(QuickSaveGame game)
    {
        var custom = game == QuickSaveGame.Ats ? state.AtsHome : state.Ets2Home;
        // A blank custom folder falls back to the game's default.
        return string.IsNullOrWhiteSpace(custom) ? game.DefaultHome : custom;
    }

    /// <summary>
    /// Trailing slashes are trimmed so an address with or without one yields the same ticket scope.
    /// </summary>
    private string QuickSaveScope(Inbox box) =>
        $"{state.Address.TrimEnd('/')}|{box.Company}|{box.Driver}|";

    /// <summary>
    /// For company 3, driver 7 and dispatch 42 the key ends in "|3|7|42".
    /// </summary>
    private string QuickSaveKey(Inbox box, int id) => QuickSaveScope(box) + id;

    /// <summary>
    /// Per-game catalog upload bookkeeping, read and written by SyncQuickSaveCatalog and the folder
    /// settings.
    /// </summary>
    private sealed class CatalogSync
    {
        internal string? Fingerprint;
        internal DateTimeOffset Next;
        internal CancellationTokenSource? Work;
        internal int Revision;
        internal readonly Label Status = TextLabel();
        /// <summary>
        /// Invalidate bumps the revision so running syncs discard their results, drops the
        /// fingerprint so the next catalog is posted, and makes the next sync due at once.
        /// </summary>
        internal void Invalidate() { Revision++; Fingerprint = null; Next = default; Status.Text = ""; }
        internal void Reset() { Work?.Cancel(); Work = null; Invalidate(); }
    }

    /// <summary>
    /// Labels ignore mnemonics so an ampersand in server text is shown literally.
    /// </summary>
    private static Label TextLabel() => new()
    {
        AutoSize = true,
        UseMnemonic = false,
        Margin = new(0, 3, 0, 3),
        Dock = DockStyle.Top,
        ForeColor = Ink,
    };
    /// <summary>
    /// The font is built from the form's font family, so headings take on the family set in
    /// BuildLayout.
    /// </summary>
    private Label Heading(string text, float size, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        UseMnemonic = false,
        Font = new(Font.FontFamily, size, FontStyle.Bold),
        Margin = new(0, 3, 0, 3),
        Dock = DockStyle.Top,
        ForeColor = color ?? Ink
    };
    /// <summary>
    /// A single-column auto-sizing panel used for pages and cards.
    /// </summary>
    private static TableLayoutPanel Column(Color color, Padding pad) => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Top,
        ColumnCount = 1,
        Margin = Padding.Empty,
        Padding = pad,
        BackColor = color,
        ColumnStyles = { new(SizeType.Percent, 100) }
    };
    private static void AddRow(TableLayoutPanel p, Control c)
    {
        // Appends a row by growing RowCount and adding an auto-size style for it.
        var row = p.RowCount++; p.RowStyles.Add(new(SizeType.AutoSize)); p.Controls.Add(c, 0, row);
    }
    /// <summary>
    /// Adds a card to the parent with a 12-pixel gap below it.
    /// </summary>
    private static TableLayoutPanel Card(TableLayoutPanel parent)
    {
        var card = Column(Surface, new(16, 12, 16, 13));
        card.Margin = new(0, 0, 0, 12);
        AddRow(parent, card);
        return card;
    }
    /// <summary>
    /// Primary buttons get the action colours, others the field colours; ShowPage calls it again to
    /// mark the active tab.
    /// </summary>
    private static void ButtonStyle(Button b, bool primary = false)
    {
        b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.FlatStyle = FlatStyle.Flat; b.UseVisualStyleBackColor = false;
        b.ForeColor = Ink; b.BackColor = primary ? ActionColor : FieldColor;
        b.FlatAppearance.BorderColor = primary ? Accent : Line;
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(181, 65, 96) : Line;
        b.Padding = new(10, 4, 10, 4);
        b.Margin = new(0, 2, 7, 2);
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Wrapping button row, so buttons move to the next line on narrow windows.
    /// </summary>
    private static FlowLayoutPanel Actions(params Control[] controls)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new(0, 4, 0, 1),
            WrapContents = true,
        };
        panel.Controls.AddRange(controls);
        return panel;
    }

    private void BuildLayout()
    {
        Text = "Fahrer-App · Speditionszentrale";
        BackColor = Canvas;
        ForeColor = Ink;
        Font = new("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(784, 664);
        MinimumSize = new(550, 465);
        StartPosition = FormStartPosition.CenterScreen;
        // The icon is cloned so the form keeps its own copy after the stream-loaded icon is
        // disposed.
        using var resource = typeof(DriverWindow).Assembly.GetManifestResourceStream("FahrerApp.ico")!;
        using var icon = new Icon(resource);
        Icon = (Icon)icon.Clone();
        var brand = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new(18, 10, 12, 10),
            BackColor = Surface,
            ColumnStyles = { new(SizeType.AutoSize), new(SizeType.Percent, 100), new(SizeType.AutoSize) },
        };
        var logo = new PictureBox
        {
            Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Size = new(34, 34), Anchor = AnchorStyles.Left, Margin = new(0, 0, 8, 0)
        };
        var title = Heading("Speditionszentrale", 14);
        title.Anchor = AnchorStyles.Left; title.Dock = DockStyle.None;
        var tabs = Actions(overviewTab, settingsTab); tabs.WrapContents = false;
        brand.Controls.Add(logo, 0, 0);
        brand.Controls.Add(title, 1, 0);
        brand.Controls.Add(tabs, 2, 0);

        // Both pages fill the same area and ShowPage toggles which one is visible; they are added
        // before the header because WinForms docks the last-added control first, so the header
        // takes the top and the pages fill the rest.
        foreach (var page in new Panel[] { overviewPage, settingsPage })
        {
            page.Dock = DockStyle.Fill;
            page.AutoScroll = true;
            Controls.Add(page);
        }
        Controls.Add(brand);
        foreach (var button in new[] { overviewTab, settingsTab, pair, refresh, prepare, watch, saveKeys, connectShortcut }) ButtonStyle(button, false);
        // Every button gets the secondary style first, and pair and saveKeys are then restyled as
        // primary.
        ButtonStyle(pair, true); ButtonStyle(saveKeys, true);
        foreach (var input in new[] { address, token })
        {
            input.BackColor = FieldColor; input.ForeColor = Ink; input.BorderStyle = BorderStyle.FixedSingle;
        }
        address.AccessibleName = "Serveradresse"; token.AccessibleName = "Persönlicher Fahrer-Token";
        jobs.BackColor = FieldColor; jobs.ForeColor = Ink;
        jobs.FlatStyle = FlatStyle.Flat;
        jobs.AccessibleName = "Angenommene Firmenaufträge";
        jobs.IntegralHeight = false;
        jobs.MaxDropDownItems = 8;

        var overview = Column(Canvas, new(20, 12, 20, 8));
        overviewPage.Controls.Add(overview);
        var states = new TableLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, RowCount = 1,
            Margin = Padding.Empty,
            ColumnStyles = { new(SizeType.Percent, 50), new(SizeType.Percent, 50) }
        };
        AddRow(overview, Heading("Übersicht", 19));
        AddRow(overview, states);
        // Builds one of the two status cards; the margins split the gap between the left and right
        // column.
        void stateCard(int index, string label, Label status, Label hint)
        {
            var card = Column(Surface, new(13, 9, 12, 10));
            card.Dock = DockStyle.Fill;
            card.Margin = new(index == 0 ? 0 : 5, 6, index == 0 ? 5 : 0, 12);
            AddRow(card, Heading(label, 10, Muted));
            status.Font = new(Font.FontFamily, 13f, FontStyle.Bold);
            AddRow(card, status);
            hint.ForeColor = Muted;
            AddRow(card, hint);
            states.Controls.Add(card, index, 0);
        }
        stateCard(0, "Dashboard", connectionStatus, connectionHint);
        stateCard(1, "Spiel-Plugin", pluginStatus, pluginHint);
        // The live tour card has a fixed next-step text and stays hidden until ControlsState shows
        // it.
        liveCard = Card(overview);
        AddRow(liveCard, Heading("Aktuelle Spieltour", 11, Accent));
        liveTour.Font = new(Font.FontFamily, 18, FontStyle.Bold);
        AddRow(liveCard, liveTour);
        liveDetails.ForeColor = Muted;
        AddRow(liveCard, liveDetails);
        AddRow(liveCard, Heading("Nächster Schritt", 11));
        AddRow(liveCard, Heading("Fahre zum Ziel und liefere die Fracht im Spiel ab.", 10));
        liveCard.Visible = false;
        var current = Card(overview);
        orderHeading.Font = new(Font.FontFamily, 11, FontStyle.Bold);
        orderHeading.ForeColor = Accent;
        AddRow(current, orderHeading);
        AddRow(current, jobs);
        jobTitle.Font = new(Font.FontFamily, 18, FontStyle.Bold);
        AddRow(current, jobTitle);
        details.ForeColor = Muted;
        AddRow(current, details);
        jobState.ForeColor = Accent;
        AddRow(current, jobState);
        AddRow(current, Heading("Nächster Schritt", 11));
        AddRow(current, nextStep);
        AddRow(current, Actions(prepare, watch, connectShortcut));
        var history = Card(overview);
        AddRow(history, Heading("Letzte Übertragungen", 13));
        // History columns for time, tour and dashboard status.
        historyRows.ColumnStyles.Add(new(SizeType.Percent, 32));
        historyRows.ColumnStyles.Add(new(SizeType.Percent, 35));
        historyRows.ColumnStyles.Add(new(SizeType.Percent, 33));
        AddRow(history, historyRows);
        AddRow(overview, Actions(refresh));
        feedback.ForeColor = Muted;
        AddRow(overview, feedback);
        AddRow(overview, fuelStatus);

        var settings = Column(Canvas, new(20, 12, 20, 8));
        settingsPage.Controls.Add(settings);
        AddRow(settings, Heading("Einstellungen", 19));
        var connection = Card(settings);
        AddRow(connection, Heading("Verbindung zum Dashboard", 13));
        AddRow(connection, Heading("Serveradresse", 10, Muted));
        AddRow(connection, address);
        AddRow(connection, Heading("Persönlicher Fahrer-Token", 10, Muted));
        AddRow(connection, token);
        AddRow(connection, Actions(pair));
        AddRow(connection, settingsFeedback);
        var bindings = Card(settings);
        AddRow(bindings, Heading("Dispatcher-Laptop", 13));
        exclusiveMouse.Checked = state.ExclusiveLaptopMouse;
        AddRow(bindings, exclusiveMouse);
        var exclusiveNote = TextLabel();
        exclusiveNote.ForeColor = Muted;
        exclusiveNote.Text = "Zum Weiterfahren das Häkchen frei lassen. Der Kameraschutz benötigt das Eingabe-Plugin und eine einmalige Einrichtung pro Spielprofil.";
        AddRow(bindings, exclusiveNote);
        var camera = new Button { Text = "Kameraschutz für Spielprofil einrichten …", AutoSize = true };
        var cameraStatus = TextLabel();
        camera.Click += (_, _) =>
        {
            using var controls = new OpenFileDialog
            {
                Title = "controls.sii des gewünschten ETS2- oder ATS-Profils wählen",
                Filter = "Profilsteuerung (controls.sii)|controls.sii",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (controls.ShowDialog(this) != DialogResult.OK) return;
            // The messages treat a true return as freshly installed and false as already set up;
            // file and format errors show in the status label.
            try { cameraStatus.Text = CameraBindings.Install(controls.FileName) ? "Kameraschutz eingerichtet. Die ursprüngliche Datei liegt als Sicherung neben der controls.sii. Das Profil beim nächsten Spielstart laden." : "Der Kameraschutz ist für dieses Profil bereits eingerichtet."; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { cameraStatus.Text = error.Message; }
        };
        AddRow(bindings, Actions(camera));
        AddRow(bindings, cameraStatus);
        AddRow(bindings, BindingRow("Laptop ein/aus", false, showValue));
        AddRow(bindings, BindingRow("Mausmodus", true, mouseValue));
        AddRow(bindings, recordingSlot);
        AddRow(bindings, Actions(saveKeys));
        AddRow(bindings, bindingFeedback);
        AddRow(bindings, overlayStatus);
        BuildAudioSettings(settings);
        BuildQuickSaveSettings(settings);
        // The tab buttons and the connect shortcut only switch pages, and the shortcut also
        // focuses the server address.
        overviewTab.Click += (_, _) => ShowPage(false);
        settingsTab.Click += (_, _) => ShowPage(true);
        connectShortcut.Click += (_, _) => { ShowPage(true); address.Focus(); };
        ShowPage(false);
    }

    private void RefreshTransfers()
    {
        // Rebuilds only when the stored transfers differ from the last snapshot.
        if (shownTransfers != null && state.Transfers.SequenceEqual(shownTransfers)) return;
        // A copy is kept so later changes to state.Transfers are detected by the comparison above.
        shownTransfers = [.. state.Transfers];
        // An expanded group that no longer exists is collapsed.
        if (!shownTransfers.Any(item => item.GroupKey == expandedTransfer))
            expandedTransfer = null;
        historyRows.SuspendLayout();
        try
        {
            while (historyRows.Controls.Count > 0) historyRows.Controls[0].Dispose();
            historyRows.RowStyles.Clear(); historyRows.RowCount = 0;
            if (shownTransfers.Length == 0)
            {
                var empty = TextLabel();
                empty.Text = "Noch keine Tourstarts, Ablieferungen oder Betankungen erfasst.";
                empty.ForeColor = Muted; historyRows.Controls.Add(empty, 0, 0);
                historyRows.SetColumnSpan(empty, 3);
                return;
            }
            // The header row has no key, so TransferRow draws it muted and without a detail row.
            TransferRow("Letzte Aktivität", "Tour / Tankbeleg", "Dashboard", Muted);
            // One row per group key: the first start and the last delivery set the subject, and
            // the group counts as received only when every event in it was received.
            foreach (var group in shownTransfers.GroupBy(t => t.GroupKey))
            {
                var first = group.First();
                var start = group.FirstOrDefault(t => t.Kind == "job_started");
                var end = group.LastOrDefault(t => t.Kind == "job_delivered");
                var assignment = start?.Assignment ?? end?.Assignment;
                var subject = assignment != null ? AssignmentLabel(assignment) :
                    (start == null && end == null ? "Betankung" : "Tour");
                var received = group.All(t => t.Received);
                TransferRow(LocalTime(first.At), subject + " · " + first.Game.ToUpperInvariant(),
                    received ? "Empfangen" : "Ausstehend",
                    received ? Green : Accent, group.Key, TransferDetails(start, end, group));
            }
        }
        finally { historyRows.ResumeLayout(true); }
    }

    private void ToggleTransfer(string id)
    {
        // Clicking the expanded group collapses it, and clicking another switches to it, so at
        // most one detail row is visible.
        expandedTransfer = expandedTransfer == id ? null : id;
        historyRows.SuspendLayout();
        try
        {
            foreach (Control control in historyRows.Controls)
                if (control.Tag is string groupKey) control.Visible = groupKey == expandedTransfer;
        }
        finally { historyRows.ResumeLayout(true); }
    }

    private static string LocalTime(DateTimeOffset at) => at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
    /// <summary>
    /// A dispatch id means a company dispatch, an assignment without one a free tour, and no
    /// assignment a pending assignment.
    /// </summary>
    private static string AssignmentLabel(TourAssignment? assignment) => assignment?.DispatchId is { } id
        ? $"Firmenauftrag #{id}" : (assignment == null ? "Zuordnung ausstehend" : "Freie Tour");
    private static string TransferDetails(Transfer? start, Transfer? end, IEnumerable<Transfer> events)
    {
        var game = events.First().Game;
        // ATS amounts are shown in US dollars, everything else in euros.
        var currency = game.Equals("ats", StringComparison.OrdinalIgnoreCase) ? "US-$" : "€";
        var lines = new List<string>();
        if (start != null || end != null)
        {
            lines.Add("Auftragsart: " + AssignmentLabel(start?.Assignment ?? end?.Assignment));
            var route = start?.Route ?? end?.Route;
            if (route != null)
            {
                var names = DispatchNames.For(game);
                lines.Add("Strecke: " + names.Route(route));
                lines.Add("Fracht: " + names.Cargo(route));
            }
            lines.Add("Startzeit: " + (start != null ? LocalTime(start.At) : "Nicht erfasst"));
        }
        var fuel = events.Where(t => t.Kind == "fuel").OrderBy(t => t.At).ToArray();
        // The total starts at 0 and becomes null as soon as any fuel amount is unknown, because
        // nullable addition with null gives null; 120 + null yields "Tankbetrag fehlt".
        decimal? totalFuel = 0;
        foreach (var item in fuel)
        {
            totalFuel += item.Paid;
            var amount = item.Paid is { } paid ? $"{paid:N0} {currency}" : "Betrag unbekannt";
            lines.Add("Betankung: " + amount);
        }
        if (start != null || end != null)
        {
            lines.Add("Ablieferungszeit: " + (end != null ? LocalTime(end.At) :
                start?.CancelledAt is { } cancelled ? "Abgebrochen am " + LocalTime(cancelled) : "Noch keine Ablieferung erfasst"));
            // Income text: reported amount, delivered but not reported, cancelled, or still
            // pending.
            var income = end?.Income is { } amount ? $"{amount:N0} {currency}" :
                end != null ? "Vom Spiel nicht gemeldet" :
                start?.CancelledAt != null ? "Keine Ablieferung" : "Ausstehend";
            lines.Add("Spielerlös: " + income);
            lines.Add("Tankkosten gesamt: " + (totalFuel is { } fuelTotal ? $"{fuelTotal:N0} {currency}" : "Tankbetrag fehlt"));
            // The net value needs both income and a complete fuel total: income 5,000 minus fuel
            // 300 gives 4,700.
            lines.Add("Nach Tankkosten: " + (end?.Income is { } earned && totalFuel is { } cost
                ? $"{earned - cost:N0} {currency}"
                : end?.Income != null ? "Tankbetrag fehlt"
                : end != null ? "Spielerlös fehlt" : income));
            if (end?.DistanceKm is { } distance) lines.Add($"Gefahren: {distance:N1} km");
        }
        return string.Join("\n", lines);
    }

    private void ShowPage(bool settings)
    {
        // Switching pages closes any shortcut recorder.
        EndRecording();
        // The output device list is rebuilt each time the settings page opens.
        settingsOpen = settings; if (settings) RefreshAudioOutputs();
        overviewPage.Visible = !settings; settingsPage.Visible = settings;
        ButtonStyle(overviewTab, !settings); ButtonStyle(settingsTab, settings);
        overviewTab.AccessibleDescription = settings ? "" : "Aktuelle Ansicht";
        settingsTab.AccessibleDescription = settings ? "Aktuelle Ansicht" : "";
    }

    private void EndRecording()
    {
        recordingSlot.Visible = false;
        // The recording view is the slot's only child; disposing it removes it.
        if (recordingSlot.Controls.Count > 0) recordingSlot.Controls[0].Dispose();
    }

    private TableLayoutPanel BindingRow(string name, bool mouse, Label value)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            Margin = new(0, 3, 0, 3),
            ColumnStyles = { new(SizeType.Percent, 43), new(SizeType.Percent, 57), new(SizeType.AutoSize), new(SizeType.AutoSize) },
        };
        var label = Heading(name, 10); label.Anchor = value.Anchor = AnchorStyles.Left;
        label.Dock = value.Dock = DockStyle.None;
        var change = new Button { Text = "Ändern", AccessibleName = name + " ändern" };
        var clear = new Button { Text = "Entfernen", AccessibleName = name + " entfernen" };
        ButtonStyle(change); ButtonStyle(clear);
        clear.Click += (_, _) => { EndRecording(); Use(OverlayShortcut.Unassigned); };
        change.Click += (_, _) =>
        {
            EndRecording();
            // The recorder passes null when cancelled, which leaves the draft unchanged.
            void done(OverlayShortcut choice)
            {
                if (choice != null) Use(choice);
                EndRecording();
                change.Focus();
            }
            // The recorder starts from the current draft of this binding, not from the saved
            // value.
            var slot = new ShortcutRecordingView(name, mouse ? draftMouse : draftShow, done)
            {
                BackColor = FieldColor, ForeColor = Ink
            };
            foreach (var b in slot.Controls.OfType<FlowLayoutPanel>()
                .SelectMany(p => p.Controls.OfType<Button>())) ButtonStyle(b);
            slot.Input.BackColor = Surface; slot.Input.ForeColor = Ink;
            recordingSlot.Controls.Add(slot);
            recordingSlot.Visible = true;
            settingsPage.ScrollControlIntoView(recordingSlot);
            slot.Input.Focus();
        };
        row.Controls.Add(label, 0, 0); row.Controls.Add(value, 1, 0);
        row.Controls.Add(change, 2, 0); row.Controls.Add(clear, 3, 0);
        return row;

        // Changes only the draft; the overlay gets the keys when saveKeys is pressed.
        void Use(OverlayShortcut choice)
        {
            if (mouse) draftMouse = choice; else draftShow = choice;
            RefreshBindings();
        }
    }

    private void RefreshBindings()
    {
        showValue.Text = draftShow.ToString();
        mouseValue.Text = draftMouse.ToString();
        // The save button and the hint follow whether either draft differs from its saved key.
        saveKeys.Enabled = draftShow != showKey || draftMouse != mouseKey;
        bindingFeedback.Text = saveKeys.Enabled ? "Ungespeicherte Änderungen" : "";
        bindingFeedback.Visible = bindingFeedback.Text.Length > 0;
    }

    private static ComboBox AudioSelect(string label) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top,
        AccessibleName = label,
        BackColor = FieldColor,
        ForeColor = Ink,
        FlatStyle = FlatStyle.Flat,
    };

    /// <summary>
    /// With no matching id the selection is cleared.
    /// </summary>
    private static void SelectAudio(ComboBox box, string id) =>
        box.SelectedItem = box.Items.Cast<AudioChoice>().FirstOrDefault(choice => choice.Id == id);

    private void BuildAudioSettings(TableLayoutPanel settings)
    {
        var card = Card(settings);
        AddRow(card, Heading("Benachrichtigungen", 13));
        AddRow(card, Heading("Benachrichtigungston", 10, Muted));
        AddRow(card, soundChoice);
        AddRow(card, Heading("Ausgabegerät", 10, Muted));
        AddRow(card, outputChoice);
        var save = new Button { Text = "Ton speichern" };
        ButtonStyle(save, true); ButtonStyle(previewSound);
        AddRow(card, Actions(previewSound, save));
        AddRow(card, soundFeedback);
        // If sound loading fails, a single "off" choice keeps the list usable.
        try { soundChoice.Items.AddRange(NotificationAudio.Sounds()); }
        catch (Exception error)
        {
            soundChoice.Items.Add(new AudioChoice("off", "Ausgeschaltet"));
            soundFeedback.Text = error.Message;
        }
        SelectAudio(soundChoice, state.NotificationSound);
        // An unknown stored sound falls back to the first entry.
        if (soundChoice.SelectedIndex < 0) soundChoice.SelectedIndex = 0;
        soundChoice.SelectedIndexChanged += (_, _) => UpdateSoundActions();
        UpdateSoundActions();

        previewSound.Click += (_, _) =>
        {
            if (soundChoice.SelectedItem is not AudioChoice chosen ||
                outputChoice.SelectedItem is not AudioChoice output) return;
            PlayNotification(chosen.Id, output.Id, true);
        };
        save.Click += (_, _) =>
        {
            if (soundChoice.SelectedItem is not AudioChoice sound ||
                outputChoice.SelectedItem is not AudioChoice device) return;
            // The previous sound and device are restored if saving fails.
            var previous = (state.NotificationSound, state.AudioOutputId);
            try
            {
                state.NotificationSound = sound.Id; state.AudioOutputId = device.Id;
                // The audio player is disposed after saving.
                state.Save(); notificationAudio.Dispose();
                soundFeedback.Text = "Toneinstellungen gespeichert.";
            }
            catch (Exception error)
            {
                (state.NotificationSound, state.AudioOutputId) = previous;
                soundFeedback.Text = error.Message;
            }
        };
    }

    private void RefreshAudioOutputs()
    {
        outputChoice.Items.Clear();
        // The empty id stands for the Windows default output.
        outputChoice.Items.Add(new AudioChoice("", "Windows-Standardausgabe"));
        try { outputChoice.Items.AddRange(NotificationAudio.Devices().ToArray()); }
        catch (Exception error) { soundFeedback.Text = "Ausgabegeräte konnten nicht geladen werden. " + error.Message; }
        // A stored device that is no longer present is still listed, so the saved choice stays
        // selected and visible.
        if (!outputChoice.Items.Cast<AudioChoice>().Any(item => item.Id == state.AudioOutputId))
            outputChoice.Items.Add(new AudioChoice(state.AudioOutputId, "Gespeichertes Gerät (nicht verfügbar)"));
        SelectAudio(outputChoice, state.AudioOutputId);
    }

    private void PlayNotification(string sound, string device, bool preview)
    {
        try
        {
            // Playback errors are shown in the sound feedback instead of being raised.
            notificationAudio.Play(sound, device);
            if (preview) soundFeedback.Text = "Hörprobe gestartet.";
        }
        catch (Exception error)
        {
            soundFeedback.Text = "Wiedergabe fehlgeschlagen. Bitte Ausgabegerät prüfen. " + error.Message;
        }
    }

    private string? Save(OverlayShortcut show, OverlayShortcut mouse)
    {
        // The overlay calls back to persist the keys; the callback restores the old state values
        // and rethrows if Save fails, and SaveShortcuts returns an error text or null.
        var error = overlay.SaveShortcuts(show, mouse, () =>
        {
            var previous = (state.LaptopShortcut, state.MouseShortcut);
            state.LaptopShortcut = show.Value;
            state.MouseShortcut = mouse.Value;
            try { state.Save(); }
            catch
            {
                (state.LaptopShortcut, state.MouseShortcut) = previous;
                throw;
            }
        });
        if (error is not null) return error;
        // On success drafts and saved keys are equal; RefreshBindings clears the pending hint, and
        // the success text is then set over it.
        draftShow = showKey = show; draftMouse = mouseKey = mouse; RefreshBindings();
        bindingFeedback.Text = "Tastenbelegung gespeichert."; bindingFeedback.Visible = true;
        return null;
    }

    private void TransferRow(string time, string kind, string status, Color statusColor,
        string? key = null, string? detailText = null)
    {
        // Each call adds a row, and data rows add a second one for their detail label.
        var i = historyRows.RowCount++;
        historyRows.RowStyles.Add(new(SizeType.AutoSize));
        var values = new[] { time, kind, status };
        for (var column = 0; column < values.Length; column++)
        {
            Label cell;
            // The middle cell of a data row is a LinkLabel so the details can be opened with the
            // keyboard; the other cells toggle on a mouse click.
            if (key != null && column == 1)
            {
                var link = new LinkLabel
                {
                    AutoSize = true, Dock = DockStyle.Top, UseMnemonic = false,
                    LinkColor = Accent, ActiveLinkColor = Ink, TabStop = true,
                    AccessibleName = kind + ", " + time + ", Details",
                    AccessibleDescription = "Details ein- oder ausblenden"
                };
                link.LinkClicked += (_, _) => ToggleTransfer(key);
                cell = link;
            }
            else
            {
                cell = TextLabel();
                if (key != null)
                {
                    cell.Cursor = Cursors.Hand;
                    cell.Click += (_, _) => ToggleTransfer(key);
                }
            }
            cell.Text = values[column]; cell.Margin = new(0, 4, 6, 4);
            // Header cells are muted, the status column uses the group's colour, and the other
            // data cells use the normal ink colour.
            cell.ForeColor = key == null ? Muted : column == 2 ? statusColor : Ink;
            historyRows.Controls.Add(cell, column, i);
        }
        if (key == null) return;
        var detail = TextLabel();
        detail.Tag = key; detail.Text = detailText; detail.BackColor = FieldColor;
        // The detail row spans all three columns and is visible only for the expanded group.
        detail.Padding = new(12, 8, 12, 8); detail.Visible = key == expandedTransfer;
        historyRows.RowStyles.Add(new(SizeType.AutoSize));
        historyRows.Controls.Add(detail, 0, historyRows.RowCount++);
        historyRows.SetColumnSpan(detail, 3);
    }

    /// <summary>
    /// Preview is offered only for a chosen sound other than "off".
    /// </summary>
    private void UpdateSoundActions() =>
        previewSound.Enabled = soundChoice.SelectedItem is AudioChoice chosen && chosen.Id != "off";
}
