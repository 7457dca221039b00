namespace FahrerApp;

// SKELETON: replaced by the DispatcherLaptop helper.
internal sealed class DispatcherLaptop : GameOverlayWindow
{
    internal DispatcherLaptop(Action<int> read, Action<int> accept) { }
    internal bool Editing => false;
    internal bool WaitingForEditorFocus => false;
    internal event Action? EditingChanged;
    internal event Action<int>? ReplyRequested;
    internal event Action<int>? PreparationRequested;
    internal event Action<int, int>? DeleteRequested;
    internal event Func<OverlayShortcut, OverlayShortcut, string?>? SavingBindings;
    internal Func<int, string?>? ReloadSlotName { get; set; }
    internal Func<Dispatch, string?>? QuickSaveNote { get; set; }
    internal Func<Dispatch, bool>? CanArmQuickSave { get; set; }
    internal void EndEditor() { }
    internal void FocusEditor() { }
    internal void SetMouseMode(bool on, OverlayShortcut show, OverlayShortcut mouse) { }
    internal void SetInputHint(string? hint) { }
    internal void UpdateInbox(Inbox? inbox, bool online, bool busy) { }
    internal void SetActionError(string? error) { }
    internal void ShowPreparation(int id, string? text) { }
    internal void BeginReply(DispatchMessage message, string draft, Action<string> edited, Func<string, Task> send) { }
}
