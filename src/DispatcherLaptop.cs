/*
 * Draws a dispatcher laptop overlay with four pages (accepted orders, messages, offers and key
 * bindings), all painted in OnPaint. Each paint rebuilds the spots list of clickable rectangles,
 * and the mouse handlers hit-test against that list. The host pushes data in through UpdateInbox,
 * SetActionError, SetInputHint, SetMouseMode and ShowPreparation, and user actions leave through
 * the read and accept callbacks and the events. Text input goes through BeginReply or Record,
 * which show a real control, switch on keyboard mode through StartInput and raise EditingChanged.
 * EndEditor undoes all of that and runs before any other input starts. The clip field follows the
 * list being drawn, so only buttons lying wholly inside it become clickable.
 */
using System.Drawing;

namespace FahrerApp;

/// <summary>
/// The dispatcher laptop over the game window. GameOverlayWindow feeds it the pointer through
/// OnMouseMove/OnMouseDown/OnMouseUp and swallows real mouse messages outside keyboard mode, so
/// the content is painted and hit-tested here. Only text input uses real controls (the reply
/// editor and the key recorder), and only while the window is in keyboard mode.
/// </summary>
internal sealed class DispatcherLaptop : GameOverlayWindow
{
    // The main window's palette, so both look like one program.
    private static readonly Color Bezel = Color.FromArgb(10, 18, 26), Canvas = Color.FromArgb(15, 27, 38),
        Surface = Color.FromArgb(26, 42, 56), Raised = Color.FromArgb(38, 58, 74), Ink = Color.FromArgb(242, 246, 249),
        Muted = Color.FromArgb(183, 199, 212), Line = Color.FromArgb(64, 85, 102), Accent = Color.FromArgb(255, 151, 176),
        ActionColor = Color.FromArgb(158, 49, 80), ActionHover = Color.FromArgb(190, 66, 102),
        Green = Color.FromArgb(135, 226, 181), Warning = Color.FromArgb(255, 211, 122), Error = Color.FromArgb(255, 138, 128);
    /// <summary>
    /// Labels that must stay on one line end in an ellipsis when too long, and '&amp;' is drawn
    /// literally rather than as a mnemonic.
    /// </summary>
    private const TextFormatFlags OneLine = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
    /// <summary>
    /// Measure uses the same flags, so a measured height matches what Write later draws.
    /// </summary>
    private const TextFormatFlags Wrapped = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
    private const int Pad = 10;

    private enum Page { Orders, Messages, Offers, Keys }
    /// <summary>
    /// A clickable rectangle recorded while painting, with the action that runs when the mouse is
    /// released over it.
    /// </summary>
    private sealed record Spot(Rectangle Area, string Label, Action Click);
    /// <summary>
    /// A list entry: Height gives its pixel height for a given width, and Draw paints it into the
    /// rectangle List assigns, so List can lay out and page entries without knowing their kind.
    /// </summary>
    private sealed record Item(Func<int, int> Height, Action<Graphics, Rectangle> Draw);

    /// <summary>
    /// read takes a message id to mark as read, and accept takes an offer id.
    /// </summary>
    private readonly Action<int> read, accept;
    /// <summary>
    /// Rebuilt on every paint; At takes the last match, so an entry added later wins where areas
    /// overlap.
    /// </summary>
    private readonly List<Spot> spots = [];
    /// <summary>
    /// Preparation texts per dispatch id, set through ShowPreparation; in Orders they take
    /// precedence over the computed slot or QuickSave note.
    /// </summary>
    private readonly Dictionary<int, string> notes = [];
    private readonly TextBox editor = new() { Multiline = true, Visible = false,
        BorderStyle = BorderStyle.FixedSingle, BackColor = Canvas, ForeColor = Ink };
    private readonly Font bold;
    private Inbox? inbox;
    private bool online, busy, mouseMode, sending, waitingForFocus;
    private Page page;
    /// <summary>
    /// Id of the message shown as a conversation; null shows the message list instead.
    /// </summary>
    private int? openMessage;
    /// <summary>
    /// Index of the first drawn list item, shared by whichever list the current page paints; page
    /// switches and opening a message reset it to 0.
    /// </summary>
    private int scroll;
    /// <summary>
    /// Buttons and message rows count as clickable only if they lie wholly inside this area; List
    /// narrows it to its own area while it draws items.
    /// </summary>
    private Rectangle clip;
    /// <summary>
    /// Last pointer position in client coordinates, used for hover colours and to tell when the
    /// hovered spot changes.
    /// </summary>
    private Point? hover;
    /// <summary>
    /// Area of the spot under the pointer at mouse down, compared again at mouse up.
    /// </summary>
    private Rectangle? pressed;
    private string? actionError, inputHint, replyError;
    private (string Text, bool Failed)? keysFeedback;
    private OverlayShortcut showKey = OverlayShortcut.Unassigned, mouseKey = OverlayShortcut.Unassigned;
    /// <summary>
    /// Recorded but unsaved shortcuts; while set, they are shown instead of the saved ones and are
    /// the values SaveKeys sends.
    /// </summary>
    private OverlayShortcut? draftShow, draftMouse;
    private ShortcutRecordingView? recorder;
    private DispatchMessage? replyTo;
    /// <summary>
    /// Receives every change of the reply text; it is null whenever no reply is open.
    /// </summary>
    private Action<string>? edited;
    private Func<string, Task>? send;

    internal DispatcherLaptop(Action<int> read, Action<int> accept)
    {
        this.read = read;
        this.accept = accept;
        // A layered window stays invisible until its attributes are set; a transparency key does
        // that, as in GameNotification.
        TransparencyKey = Color.Magenta;
        BackColor = Bezel;
        ForeColor = Ink;
        DoubleBuffered = true;
        Font = new Font("Segoe UI", 9.5f);
        // Derived from the window font; Dispose releases both.
        bold = new Font(Font, FontStyle.Bold);
        Size = new Size(580, 410);
        // Every keystroke reports the draft and repaints, so the Senden button's enabled state
        // follows whether the text is blank.
        editor.TextChanged += (_, _) => { edited?.Invoke(editor.Text); Invalidate(); };
        // Escape closes the input, and the key press is suppressed so the box does not also
        // receive it as a character.
        editor.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; EndEditor(); } };
        Controls.Add(editor);
    }

    internal bool Editing => replyTo is not null || recorder is not null;
    internal bool WaitingForEditorFocus => Editing && waitingForFocus;
    internal event Action? EditingChanged;
    internal event Action<int>? ReplyRequested;
    internal event Action<int>? PreparationRequested;
    internal event Action<int, int>? DeleteRequested;
    internal event Func<OverlayShortcut, OverlayShortcut, string?>? SavingBindings;
    internal Func<int, string?>? ReloadSlotName { get; set; }
    internal Func<Dispatch, string?>? QuickSaveNote { get; set; }
    internal Func<Dispatch, bool>? CanArmQuickSave { get; set; }

    /// <summary>
    /// Server actions need data, a connection and no running round trip; buttons that call out to
    /// the host are disabled otherwise.
    /// </summary>
    private bool CanAct => inbox is not null && online && !busy;
    private Rectangle ScreenArea => Rectangle.Inflate(ClientRectangle, -6, -6);
    // The bezel is decoration, so the pointer is kept on the screen.
    protected override Rectangle PointerBounds => ScreenArea;
    // Inputs sit at a fixed place under the page's first row, so their bounds never depend on
    // what the page shows below them.
    private Rectangle InputArea(int height) => new(ScreenArea.X + Pad, Content.Y + Row + 4, ScreenArea.Width - 2 * Pad, height);
    // Heights follow the font, so the layout keeps its proportions at any DPI the host scales to.
    private int Row => Font.Height + 10;
    /// <summary>
    /// The header is one row plus 6 pixels, spanning the whole screen area.
    /// </summary>
    private Rectangle Header => new(ScreenArea.X, ScreenArea.Y, ScreenArea.Width, Row + 6);
    /// <summary>
    /// Content starts below the header, the tab row and its separator; OnPaint shrinks it further
    /// by the footer lines.
    /// </summary>
    private Rectangle Content => Rectangle.FromLTRB(ScreenArea.X + Pad, Header.Bottom + Row + 18, ScreenArea.Right - Pad, ScreenArea.Bottom - 10);

    internal void UpdateInbox(Inbox? inbox, bool online, bool busy)
    {
        (this.inbox, this.online, this.busy) = (inbox, online, busy);
        // A message deleted elsewhere closes its view; an open reply keeps it, the editor holds a draft.
        if (openMessage is int id && replyTo is null && inbox?.Messages?.Any(m => m.Id == id) != true) openMessage = null;
        Invalidate();
    }
    internal void SetActionError(string? error) { actionError = error; Invalidate(); }
    internal void SetInputHint(string? hint) { inputHint = hint; Invalidate(); }
    /// <summary>
    /// These shortcuts are the saved ones; the footer shows them, and the keys page falls back to
    /// them when no draft exists.
    /// </summary>
    internal void SetMouseMode(bool on, OverlayShortcut show, OverlayShortcut mouse)
    { (mouseMode, showKey, mouseKey) = (on, show, mouse); Invalidate(); }
    internal void ShowPreparation(int id, string? text)
    {
        // A null text removes the note, so the order falls back to its computed hint.
        if (text is null) notes.Remove(id); else notes[id] = text;
        Invalidate();
    }

    /// <summary>
    /// Opens the reply editor for one message, jumps to that message's conversation, and places the
    /// editor three rows high in the input area.
    /// </summary>
    internal void BeginReply(DispatchMessage message, string draft, Action<string> edited, Func<string, Task> send)
    {
        // Closing any earlier input first drops its callbacks, so the new draft is never reported
        // to the previous handler.
        EndEditor();
        (page, openMessage, scroll, replyTo, replyError, this.send) = (Page.Messages, message.Id, 0, message, null, send);
        // The draft is filled in before the callback is set, so only the driver's own edits are reported.
        editor.Text = draft;
        // Puts the caret at the end of the restored draft.
        editor.SelectionStart = draft.Length;
        this.edited = edited;
        // Send sets the box read-only while a post runs, so it is made writable again here.
        editor.ReadOnly = false;
        editor.Bounds = InputArea(3 * Row);
        editor.Visible = true;
        StartInput();
    }

    /// <summary>
    /// Shared by the reply editor and the key recorder: it marks focus as pending, enables keyboard
    /// mode so real controls receive keys, tells the host, then tries to take focus at once.
    /// </summary>
    private void StartInput()
    {
        waitingForFocus = true;
        SetKeyboardMode(true);
        EditingChanged?.Invoke();
        FocusEditor();
        Invalidate();
    }

    /// <summary>
    /// Called by StartInput and again by the host; it does nothing while no input is open.
    /// </summary>
    internal void FocusEditor()
    {
        if (!Editing) return;
        if (GetForegroundWindow() != Handle) SetForegroundWindow(Handle);
        // Windows may refuse the switch; the host calls again once the laptop is foreground.
        if (GetForegroundWindow() != Handle) return;
        // While recording, the recorder's input gets focus; otherwise the reply box does.
        if (recorder is not null) recorder.Input.Focus(); else editor.Focus();
        // EditingChanged fires only on the change out of waiting, not on every repeated focus
        // call.
        if (!waitingForFocus) return;
        waitingForFocus = false;
        EditingChanged?.Invoke();
        Invalidate();
    }

    /// <summary>
    /// Closes whichever input is open and returns to pointer-only mode. It does nothing when no
    /// input is open, so page switches can call it freely.
    /// </summary>
    internal void EndEditor()
    {
        if (!Editing) return;
        // The callbacks go first, so clearing the box is not reported as the driver emptying the draft.
        (edited, send, replyTo, replyError, waitingForFocus) = (null, null, null, null, false);
        editor.Visible = false;
        editor.Text = "";
        // A recorder is created for each recording, so it is removed and disposed rather than
        // hidden.
        if (recorder is not null) { Controls.Remove(recorder); recorder.Dispose(); recorder = null; }
        SetKeyboardMode(false);
        EditingChanged?.Invoke();
        Invalidate();
    }

    /// <summary>
    /// Runs as a button click. The message is captured before the await, so if the reply was
    /// cancelled or replaced meanwhile, the outcome neither closes the editor nor shows an error on
    /// it.
    /// </summary>
    private async void Send()
    {
        var message = replyTo;
        // send is only non-null while a reply is open, and the Senden button only exists in that
        // state.
        var transmit = send!;
        (sending, replyError, editor.ReadOnly) = (true, null, true);
        Invalidate();
        try
        {
            await transmit(editor.Text);
            // Closes the editor only if the same message is still being replied to.
            if (replyTo == message) EndEditor();
        }
        // Whatever the post throws is the driver's error text; the editor stays open to retry.
        catch (Exception error) { if (replyTo == message) replyError = error.Message; }
        finally { sending = false; editor.ReadOnly = false; Invalidate(); }
    }

    /// <summary>
    /// Records one shortcut: mouse selects the mouse-mode binding, otherwise the laptop toggle; the
    /// view starts from the draft if one exists, else the saved key.
    /// </summary>
    private void Record(bool mouse)
    {
        EndEditor();
        // A message from an earlier save no longer applies once a new key is being recorded.
        keysFeedback = null;
        ShortcutRecordingView? view = null;
        // The view reports from inside its own message filter; ending it there would remove the
        // filter while the application is still walking the filter list.
        view = new(mouse ? "Mausmodus" : "Laptop ein/aus", mouse ? draftMouse ?? mouseKey : draftShow ?? showKey,
            key => BeginInvoke(new Action(() =>
            {
                // A report from a recorder that has since been replaced or closed is ignored.
                if (recorder != view) return;
                // A null key leaves both drafts unchanged but still closes the view.
                if (key is not null && mouse) draftMouse = key;
                else if (key is not null) draftShow = key;
                EndEditor();
            })))
        { Dock = DockStyle.None, BackColor = Surface, ForeColor = Ink };
        (view.Input.BackColor, view.Input.ForeColor) = (Canvas, Ink);
        // Set before StartInput, so Editing is already true when FocusEditor runs.
        recorder = view;
        view.Bounds = InputArea(5 * Row);
        Controls.Add(view);
        StartInput();
    }

    /// <summary>
    /// The host stores both bindings and returns an error text or null. The drafts are cleared only
    /// on success, so a failed save keeps them for another try.
    /// </summary>
    private void SaveKeys()
    {
        var error = SavingBindings?.Invoke(draftShow ?? showKey, draftMouse ?? mouseKey);
        keysFeedback = (error ?? "Tasten gespeichert.", error is not null);
        if (error is null) draftShow = draftMouse = null;
    }

    /// <summary>
    /// Switching tabs closes any open input and resets the conversation and the scroll position.
    /// </summary>
    private void Go(Page target)
    {
        EndEditor();
        (page, openMessage, scroll) = (target, null, 0);
    }

    /// <summary>
    /// The view opens either way; the read callback runs only for an unread message while actions
    /// are possible.
    /// </summary>
    private void Open(DispatchMessage message)
    {
        (openMessage, scroll) = (message.Id, 0);
        if (message.Unread && CanAct) read(message.Id);
    }

    /// <summary>
    /// The last matching spot wins, since spots added later were drawn on top.
    /// </summary>
    private Spot? At(Point? point) => point is { } p ? spots.LastOrDefault(s => s.Area.Contains(p)) : null;

    /// <summary>
    /// Repaints only when the pointer moves onto a different spot, not on every move inside the
    /// same one.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var before = At(hover)?.Area;
        hover = e.Location;
        if (At(hover)?.Area != before) Invalidate();
    }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = At(e.Location)?.Area; }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A click counts only where it started, so a press dragged off a button does nothing.
        if (At(e.Location) is { } spot && spot.Area == pressed) spot.Click();
        // Cleared after every release, so the next click needs a fresh press.
        pressed = null;
        Invalidate();
    }

    /// <summary>
    /// Paints the whole laptop and rebuilds spots, so clickable areas always match what is on
    /// screen. clip starts as the full screen, so the tabs and header buttons are clickable.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        spots.Clear();
        var screen = ScreenArea;
        clip = screen;
        Fill(g, screen, Canvas);
        var header = Header;
        Fill(g, header, Surface);
        Write(g, "Dispatcher-Laptop", bold, Rectangle.Inflate(header, -Pad, 0), Ink, OneLine);
        var (state, color) = inbox is null ? ("Keine Daten", Muted) : !online ? ("Offline", Warning) :
            busy ? ("Bitte warten …", Muted) : ("Online", Green);
        Write(g, state, Font, Rectangle.Inflate(header, -Pad, 0), color, OneLine | TextFormatFlags.Right);

        // Number of unread messages, shown in the messages tab title.
        int unread = inbox?.Messages?.Count(m => m.Unread) ?? 0;
        int x = screen.X + Pad;
        foreach (var (target, title) in new[] {
            (Page.Orders, $"Angenommen ({inbox?.Dispatches?.Length ?? 0})"),
            (Page.Messages, unread > 0 ? $"Nachrichten · {unread} neu" : "Nachrichten"),
            (Page.Offers, $"Angebote ({inbox?.Offers?.Length ?? 0})"), (Page.Keys, "Tasten") })
        {
            // Each tab is as wide as its bold title plus 20 pixels; tabs follow each other with a
            // 4-pixel gap.
            var tab = new Rectangle(x, header.Bottom + 8, TextWidth(title, bold) + 20, Row);
            Fill(g, tab, target == page ? Raised : Hovered(tab) ? Surface : Canvas);
            if (target == page) Fill(g, new Rectangle(tab.X, tab.Bottom - 2, tab.Width, 2), Accent);
            Write(g, title, bold, tab, target == page ? Ink : Muted, OneLine | TextFormatFlags.HorizontalCenter);
            // The active tab is clickable too; clicking it goes through Go, which closes any open
            // input and resets the conversation and the scroll position.
            spots.Add(new(tab, title, () => Go(target)));
            x = tab.Right + 4;
        }
        Fill(g, new Rectangle(screen.X, header.Bottom + Row + 8, screen.Width, 1), Line);

        // Footer lines, listed top to bottom: any action error, then any input hint, then the key
        // summary, which is always present.
        var footer = new List<(string, Color)>();
        if (actionError is not null) footer.Add((actionError, Error));
        if (inputHint is not null) footer.Add((inputHint, Warning));
        footer.Add(($"Laptop: {showKey} · Mausmodus: {mouseKey} ({(mouseMode ? "an" : "aus")})", Muted));
        // Footer lines are stacked upward from 6 pixels above the screen bottom. For example, with
        // a 17-pixel font each line is 21 pixels, so three lines start 63 pixels higher.
        int line = Font.Height + 4, bottom = screen.Bottom - 6 - footer.Count * line;
        foreach (var (text, tone) in footer)
        {
            Write(g, text, Font, new Rectangle(screen.X + Pad, bottom, screen.Width - 2 * Pad, line), tone, OneLine);
            bottom += line;
        }
        var content = Content;
        content.Height -= footer.Count * line;
        // The keys page works without inbox data; every other page shows a notice until the first
        // inbox arrives. A conversation whose message has left the inbox is still drawn from
        // replyTo while a reply is open.
        if (page != Page.Keys && inbox is null) Empty(g, content, "Noch keine Daten vom Dashboard.");
        else if (page == Page.Orders) Orders(g, content);
        else if (page == Page.Offers) Offers(g, content);
        else if (page == Page.Keys) KeysPage(g, content);
        else if (openMessage is int id && (inbox!.Messages?.FirstOrDefault(m => m.Id == id) ?? replyTo) is { } message)
            Conversation(g, content, message);
        else Messages(g, content);
        // Drawn last, so the pointer lies over everything else.
        DrawPointer(g);
    }

    private void Orders(Graphics g, Rectangle area)
    {
        var orders = inbox!.Dispatches ?? [];
        if (orders.Length == 0) { Empty(g, area, "Keine angenommenen Aufträge."); return; }
        List(g, area, orders.Select(d =>
        {
            var names = DispatchNames.For(d.Game);
            // Note order: a text from ShowPreparation first, then the host's QuickSave note for
            // QuickSave orders, otherwise a reload-slot hint when the host names a slot.
            string? slot = ReloadSlotName?.Invoke(d.Id);
            string? note = notes.GetValueOrDefault(d.Id) ?? (d.IsQuickSave ? QuickSaveNote?.Invoke(d) :
                slot is null ? null : $"Ladeplatz „{slot}“ über „Spiel laden“ öffnen.");
            // A QuickSave order can be armed again only when the host's CanArmQuickSave returns
            // true; other orders use their own CanPrepare flag.
            bool prepare = d.IsQuickSave ? CanArmQuickSave?.Invoke(d) == true : d.CanPrepare;
            return Card($"#{d.Id} · {names.Cargo(d.GameRoute)}", names.Route(d.Route) + " · " + d.Game.ToUpperInvariant(),
                names.Depots(d.Route), note, prepare ? ("Erneut vorbereiten", () => PreparationRequested?.Invoke(d.Id)) : null);
        }));
    }

    private void Offers(Graphics g, Rectangle area)
    {
        var offers = inbox!.Offers ?? [];
        if (offers.Length == 0) { Empty(g, area, "Keine offenen Angebote."); return; }
        List(g, area, offers.Select(o =>
        {
            var names = DispatchNames.For(o.Game);
            // Offers with QuickSave status "pending" get a note; Annehmen passes the offer id to
            // accept and is enabled only while CanAct holds.
            return Card($"#{o.Id} · {names.Cargo(o.Route)}", names.Route(o.Route) + " · " + o.Game.ToUpperInvariant(),
                names.Depots(o.Route), o.QuickSaveStatus == "pending" ? "QuickSave-Auftrag: wird beim Annehmen für die laufende Sitzung vorbereitet." : null,
                ("Annehmen", () => accept(o.Id)));
        }));
    }

    private void Messages(Graphics g, Rectangle area)
    {
        var messages = inbox!.Messages ?? [];
        if (messages.Length == 0) { Empty(g, area, "Keine Nachrichten."); return; }
        // Every message row has a fixed two-line height, whatever its width.
        List(g, area, messages.Select(m => new Item(_ => 2 * Font.Height + 16, (g, r) =>
        {
            Fill(g, r, Hovered(r) ? Raised : Surface);
            // Unread messages get an accent stripe on the left edge.
            if (m.Unread) Fill(g, new Rectangle(r.X, r.Y, 3, r.Height), Accent);
            int replies = m.Replies?.Length ?? 0;
            Write(g, FirstLine(m.Body), m.Unread ? bold : Font, new Rectangle(r.X + Pad, r.Y + 6, r.Width - 2 * Pad, Font.Height + 2), Ink, OneLine);
            Write(g, (m.Unread ? "Neu" : "Gelesen") + (replies > 0 ? $" · {replies} Antwort{(replies == 1 ? "" : "en")}" : ""),
                Font, new Rectangle(r.X + Pad, r.Y + 8 + Font.Height, r.Width - 2 * Pad, Font.Height + 2), Muted, OneLine);
            // Rows cut off by the list's clip are drawn but cannot be opened.
            if (clip.Contains(r)) spots.Add(new(r, FirstLine(m.Body), () => Open(m)));
        })));
    }

    /// <summary>
    /// In reply mode the header holds Abbrechen and Senden, and the editor sits in the input area.
    /// Otherwise it holds Zurück, plus Löschen and Antworten when the dashboard supports them.
    /// </summary>
    private void Conversation(Graphics g, Rectangle area, DispatchMessage message)
    {
        int right = area.Right, top = area.Y;
        if (replyTo is not null)
        {
            Button(g, ref right, top, "Abbrechen", EndEditor);
            // Senden is enabled only when no post is running, the window is online, and the text
            // is not blank.
            Button(g, ref right, top, "Senden", Send, !sending && online && editor.Text.Trim().Length > 0);
            Write(g, sending ? "Wird gesendet …" : "Antwort an die Disposition", bold, new Rectangle(area.X, top, right - area.X, Row), Ink, OneLine);
            var input = InputArea(3 * Row);
            // The editor follows InputArea and is moved only when its bounds differ.
            if (editor.Bounds != input) editor.Bounds = input;
            string? below = replyError ?? (waitingForFocus ? "Zum Schreiben in den Laptop klicken." : null);
            top = input.Bottom + 4;
            if (below is not null) Write(g, below, Font, new Rectangle(area.X, top, area.Width, Font.Height + 4), replyError is null ? Warning : Error, OneLine);
            // The line below the editor is always reserved, so the thread starts at the same place
            // whether or not a hint is shown.
            top += Font.Height + 8;
        }
        else
        {
            // Buttons are laid out right to left from a right edge, so starting at the left margin
            // plus the button's width puts Zurück at the left.
            int back = area.X + TextWidth("◀ Zurück", bold) + 20;
            Button(g, ref back, top, "◀ Zurück", () => openMessage = null, primary: false);
            // The dashboard names the newest reply the driver has seen, so a reply that arrives
            // meanwhile is not deleted unseen.
            if (inbox!.DeleteSupported)
                Button(g, ref right, top, "Löschen", () => DeleteRequested?.Invoke(message.Id, message.Replies?.LastOrDefault()?.Id ?? 0), CanAct);
            // Antworten hands the message id to ReplyRequested subscribers.
            if (inbox.RepliesSupported) Button(g, ref right, top, "Antworten", () => ReplyRequested?.Invoke(message.Id), CanAct);
            top += Row + 8;
        }
        // The original message comes first as a dispatcher post, followed by the replies in order
        // with their sender.
        var thread = new[] { (Body: message.Body, FromDriver: false) }
            .Concat((message.Replies ?? []).Select(r => (r.Body, r.FromDriver)));
        // An entry's height is one name line plus the body wrapped at the width List gives, so
        // long bodies push later posts down.
        List(g, Rectangle.FromLTRB(area.X, top, area.Right, area.Bottom), thread.Select(p => new Item(
            w => Font.Height + 12 + Measure(p.Body, w - 2 * Pad), (g, r) =>
            {
                Fill(g, r, p.FromDriver ? Raised : Surface);
                Write(g, p.FromDriver ? "Du" : "Disposition", bold, new Rectangle(r.X + Pad, r.Y + 4, r.Width - 2 * Pad, Font.Height), p.FromDriver ? Green : Accent, OneLine);
                Write(g, p.Body, Font, Rectangle.FromLTRB(r.X + Pad, r.Y + 6 + Font.Height, r.Right - Pad, r.Bottom), Ink, Wrapped);
            })));
    }

    private void KeysPage(Graphics g, Rectangle area)
    {
        Write(g, "Tasten des Laptops", bold, new Rectangle(area.X, area.Y, area.Width, Row), Ink, OneLine);
        int top = area.Y + Row + 4;
        if (recorder is not null)
        {
            // The recorder follows the five-row input area; while it is open nothing else on the
            // page is drawn.
            if (recorder.Bounds != InputArea(5 * Row)) recorder.Bounds = InputArea(5 * Row);
            if (waitingForFocus) Write(g, "Zum Aufnehmen in den Laptop klicken.", Font, new Rectangle(area.X, InputArea(5 * Row).Bottom + 6, area.Width, Font.Height + 4), Warning, OneLine);
            return;
        }
        // Each row shows the draft if one exists, else the saved key.
        foreach (var (label, key, mouse) in new[] { ("Laptop ein/aus", draftShow ?? showKey, false), ("Mausmodus", draftMouse ?? mouseKey, true) })
        {
            int right = area.Right;
            Fill(g, new Rectangle(area.X, top, area.Width, Row + 8), Surface);
            Button(g, ref right, top + 4, "Ändern", () => Record(mouse));
            // Labels get a 150-pixel column, and the key text starts 10 pixels after it.
            Write(g, label, Font, new Rectangle(area.X + Pad, top, 150, Row + 8), Muted, OneLine);
            Write(g, key.ToString(), bold, Rectangle.FromLTRB(area.X + 160, top, right - 8, top + Row + 8), Ink, OneLine);
            top += Row + 14;
        }
        int end = area.Right;
        // Speichern and Verwerfen appear only while a draft exists.
        if (draftShow is not null || draftMouse is not null)
        {
            // Discarding the drafts makes the rows show the saved keys again.
            Button(g, ref end, top + 4, "Verwerfen", () => draftShow = draftMouse = null);
            Button(g, ref end, top + 4, "Speichern", SaveKeys);
        }
        // The feedback text ends left of any buttons drawn in the same row.
        if (keysFeedback is { } f)
            Write(g, f.Text, Font, Rectangle.FromLTRB(area.X, top + 4, end - 8, top + 4 + Row), f.Failed ? Error : Green, OneLine);
    }

    /// <summary>An order or offer: a title with its action, then route, depots and an optional note.</summary>
    private Item Card(string title, string route, string depots, string? note, (string Text, Action Click)? action) => new(
        w => 3 * (Font.Height + 4) + 12 + (note is null ? 0 : Measure(note, w - 2 * Pad) + 4), (g, r) =>
        {
            // Height is three text lines plus 12 pixels, plus the wrapped note and a 4-pixel gap.
            // For example, with a 17-pixel font a card without a note is 3 × 21 + 12 = 75 pixels.
            Fill(g, r, Surface);
            int right = r.Right - 6, line = Font.Height + 4;
            // The button is drawn first so right moves left of it. The title and route stop there,
            // while the depots line starts below the button and uses the full width.
            if (action is { } a) Button(g, ref right, r.Y + 6, a.Text, a.Click, CanAct);
            Write(g, title, bold, Rectangle.FromLTRB(r.X + Pad, r.Y + 6, right - 6, r.Y + 6 + line), Ink, OneLine);
            Write(g, route, Font, Rectangle.FromLTRB(r.X + Pad, r.Y + 6 + line, right - 6, r.Y + 6 + 2 * line), Ink, OneLine);
            Write(g, depots, Font, new Rectangle(r.X + Pad, r.Y + 6 + 2 * line, r.Width - 2 * Pad, line), Muted, OneLine);
            if (note is not null) Write(g, note, Font, Rectangle.FromLTRB(r.X + Pad, r.Y + 8 + 3 * line, r.Right - Pad, r.Bottom), Warning, Wrapped);
        });

    /// <summary>
    /// Draws items from the scroll position on. The game pointer has no wheel, so arrows on the
    /// right page through the items when they do not fit.
    /// </summary>
    private void List(Graphics g, Rectangle area, IEnumerable<Item> all)
    {
        var items = all.ToList();
        // Clamped to the current item count, so a list that shrank never starts past its last
        // item; an empty list gives 0.
        scroll = Math.Clamp(scroll, 0, Math.Max(0, items.Count - 1));
        // The list pages when it is already scrolled, or when the items from here on, each with a
        // 6-pixel gap, exceed the area. For example, three 75-pixel cards need 3 × 81 − 6 = 237
        // pixels.
        bool scrolls = scroll > 0 || items.Skip(scroll).Sum(i => i.Height(area.Width) + 6) - 6 > area.Height;
        // When paging, 34 pixels on the right are kept for the arrow buttons.
        int width = scrolls ? area.Width - 34 : area.Width, top = area.Y, next = scroll;
        var state = g.Save();
        // Both the drawing and the clickable area are limited to the list, so a partly shown last
        // item cannot be clicked outside it.
        g.SetClip(area);
        clip = area;
        // Only items starting above the bottom are drawn; next ends at the first item not drawn.
        for (; next < items.Count && top < area.Bottom; next++)
        {
            int height = items[next].Height(width);
            items[next].Draw(g, new Rectangle(area.X, top, width, height));
            top += height + 6;
        }
        g.Restore(state);
        // The clip returns to the full screen, so the arrows and header buttons drawn after the
        // list are clickable.
        clip = ScreenArea;
        if (!scrolls) return;
        int right = area.Right;
        // The up arrow is enabled only when the list is scrolled; right is reset before the down
        // arrow, so both arrows align on the right edge.
        Button(g, ref right, area.Y, "▲", () => scroll--, scroll > 0);
        right = area.Right;
        // Paging stops once the last item is fully shown.
        Button(g, ref right, area.Bottom - Row, "▼", () => scroll++, next < items.Count || top - 6 > area.Bottom);
    }

    /// <summary>Draws a button ending at <paramref name="right"/> and moves it left past the button.</summary>
    private void Button(Graphics g, ref int right, int top, string text, Action click, bool enabled = true, bool primary = true)
    {
        var area = new Rectangle(right - TextWidth(text, bold) - 20, top, TextWidth(text, bold) + 20, Row);
        // right moves past the button and a 6-pixel gap, so successive calls place buttons from
        // right to left.
        right = area.X - 6;
        Fill(g, area, !enabled ? Raised : primary ? Hovered(area) ? ActionHover : ActionColor : Hovered(area) ? Line : Raised);
        Write(g, text, bold, area, enabled ? Ink : Muted, OneLine | TextFormatFlags.HorizontalCenter);
        // Disabled buttons, and buttons not wholly inside clip, are drawn but not clickable.
        if (enabled && clip.Contains(area)) spots.Add(new(area, text, click));
    }

    private bool Hovered(Rectangle area) => hover is { } p && area.Contains(p);
    private void Empty(Graphics g, Rectangle area, string text) =>
        Write(g, text, Font, area, Muted, Wrapped | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    /// <summary>
    /// Preview text up to the first line feed, trimmed so a trailing carriage return or spaces
    /// disappear.
    /// </summary>
    private static string FirstLine(string text) => text.Split('\n')[0].Trim();
    private static void Fill(Graphics g, Rectangle area, Color color) { using var brush = new SolidBrush(color); g.FillRectangle(brush, area); }
    private static void Write(Graphics g, string text, Font font, Rectangle area, Color color, TextFormatFlags flags) =>
        TextRenderer.DrawText(g, text, font, area, color, flags);
    /// <summary>
    /// An empty size measures one unbounded line, giving the width a button or tab needs.
    /// </summary>
    private static int TextWidth(string text, Font font) => TextRenderer.MeasureText(text, font, Size.Empty, OneLine).Width;
    /// <summary>
    /// Height of the text wrapped to the given width, with the same flags Write uses.
    /// </summary>
    private int Measure(string text, int width) => TextRenderer.MeasureText(text, Font, new Size(width, int.MaxValue), Wrapped).Height;

    protected override void Dispose(bool disposing)
    {
        // The window font created in the constructor is taken before base disposal, then released
        // along with bold.
        var font = Font;
        base.Dispose(disposing);
        if (disposing) { bold.Dispose(); font.Dispose(); }
    }
}
