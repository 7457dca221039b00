/*
 * Tracks whether a truck-simulator window is in front by polling the foreground window every 200
 * ms, and keeps the laptop overlay's hotkeys bound only while that game or the laptop has focus.
 * When a process named eurotrucks2 or amtrucks gains focus, RefreshGame binds the keys, records
 * the window in game and gameProcess and raises SimulatorFocused. Focus moving to any other
 * window, or the game closing or minimizing, runs Detach, which clears that state, hides the
 * overlays and releases the keys. Hotkey presses then toggle the laptop, docked in the game's
 * lower-right corner, or toggle its mouse mode. Notifications are drawn in the game's upper-right
 * corner.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
namespace FahrerApp;
sealed class GameOverlayHost:IDisposable
{
    /// <summary>
    /// game is zero while no simulator is attached; lastForeground is the window RefreshGame last
    /// handled.
    /// </summary>
    private readonly DispatcherLaptop laptop;private readonly Action<string> status;private OverlayShortcut showKey,mouseKey;private nint lastForeground,game;
    private readonly GameNotification notification=new();private readonly System.Windows.Forms.Timer timer=new(){Interval=200};private string? gameProcess;internal bool ExclusiveMouse{get;set;}
	internal event Action<string>? SimulatorFocused;
    internal GameOverlayHost(DispatcherLaptop laptop,OverlayShortcut showKey,OverlayShortcut mouseKey,Action<string> status)
    {this.laptop=laptop;this.showKey=showKey;this.mouseKey=mouseKey;this.status=status;
     laptop.Shortcut+=KeyPressed;laptop.EditingChanged+=EditingChanged;laptop.SetMouseMode(false,showKey,mouseKey);timer.Tick+=(_,_)=>RefreshGame();timer.Start();}

    internal string? SaveShortcuts(OverlayShortcut show,OverlayShortcut mouse,Action persist)
    {
        // Two unassigned shortcuts may be equal; only a duplicate assigned key is rejected.
        if(show!=OverlayShortcut.Unassigned&&show==mouse)return "Bitte zwei verschiedene Tasten wählen.";
        nint foreground=GameOverlayWindow.GetForegroundWindow();
        bool gameFocused=IsGameOrLaptop(foreground);
        // The new keys are bound as a test even when the game is not focused, and the finally
        // block releases them again in that case.
        if(!laptop.BindKeys(show.Value,mouse.Value))
        {
            // On failure the old shortcuts are rebound so the focused game keeps working hotkeys.
            if(gameFocused)RestoreHotkeys();
            return "Tastenkombination belegt oder reserviert.";
        }
        try{persist();}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            if(gameFocused)RestoreHotkeys();
            return "Speichern fehlgeschlagen. Schreibzugriff prüfen.";
        }
        finally{if(!gameFocused)laptop.UnbindKeys();}
        // The new keys are committed only after binding and persisting both succeed.
        showKey=show;mouseKey=mouse;if(gameFocused&&show==OverlayShortcut.Unassigned)laptop.UnbindKeys();
        // Clearing a shortcut while in game leaves mouse mode; clearing the show key also hides
        // the laptop.
        if(gameFocused&&(show==OverlayShortcut.Unassigned||mouse==OverlayShortcut.Unassigned)){LeaveMouseMode();if(show==OverlayShortcut.Unassigned)laptop.Hide();}
        laptop.SetMouseMode(laptop.AcceptsInput,show,mouse);
        status($"Gespeichert · {show} Laptop · {mouse} Mausmodus");return null;
    }
    /// <summary>
    /// The laptop window counts as the game only while it uses the Windows pointer.
    /// </summary>
    private bool IsGameOrLaptop(nint foreground)=>game!=0&&(foreground==game||(laptop.UsesWindowsPointer&&foreground==laptop.Handle));
    internal long ProcessStartFor(string simulator){using var process=ProcessFor(simulator);return new DateTimeOffset(process.StartTime).ToUnixTimeSeconds();}
    /// <summary>
    /// Returns the tracked game's process only if its name matches the simulator's expected process
    /// name, and the caller must dispose it. Otherwise the exception tells the user to reopen the
    /// laptop in that game.
    /// </summary>
    internal Process ProcessFor(string simulator)
	{
		if(game!=0&&IsWindow(game))
		{
			GetWindowThreadProcessId(game,out uint currentProcess);
			var process=Process.GetProcessById(checked((int)currentProcess));
			try{
				if(process.ProcessName.Equals(QuickSaveGame.For(simulator).ProcessName,StringComparison.OrdinalIgnoreCase))return process;}
				catch{process.Dispose();throw;}
			process.Dispose();
			}
		throw new InvalidOperationException("Öffne den Laptop in "+simulator.ToUpperInvariant()+" und wähle „Erneut vorbereiten“.");
	}
    private void EditingChanged()
    {
        // Hotkeys are released for as long as editing is active, and rebound afterwards if the
        // game or laptop is in front.
        if(laptop.Editing&&!laptop.WaitingForEditorFocus){laptop.UnbindKeys();return;}
        nint foreground=GameOverlayWindow.GetForegroundWindow();if(IsGameOrLaptop(foreground))RestoreHotkeys();
    }
    private void LeaveMouseMode(){if(!laptop.AcceptsInput)return;laptop.EndEditor();laptop.SetPointerTarget(0,false);laptop.SetInputHint(null);laptop.SetMouseMode(false,showKey,mouseKey);}
    /// <summary>
    /// If rebinding fails, the host detaches. Clearing lastForeground makes the next tick examine
    /// the foreground window again.
    /// </summary>
    private void RestoreHotkeys(){if(BindGameKeys())return;Detach();lastForeground=0;}
    private bool BindGameKeys()=>laptop.BindKeys(showKey.Value,showKey==OverlayShortcut.Unassigned?default:mouseKey.Value);
	private void Detach(){notification.Hide();game=0;gameProcess=null;LeaveMouseMode();if(laptop.Visible)laptop.Hide();laptop.UnbindKeys();}
    [DllImport("user32.dll")]private static extern uint GetWindowThreadProcessId(nint hwnd,out uint pid);
    [DllImport("user32.dll")]private static extern bool ClientToScreen(nint hwnd,ref Point point);
    [DllImport("user32.dll")]private static extern bool GetClientRect(nint hwnd,out Rect rect);[DllImport("user32.dll")]private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")]private static extern bool IsWindow(nint hwnd);[DllImport("user32.dll")]private static extern bool IsIconic(nint hwnd);
    [StructLayout(LayoutKind.Sequential)]private struct Rect{public int Left,Top,Right,Bottom;}
    private void RefreshGame()
    {
        notification.Expire();nint foreground=GameOverlayWindow.GetForegroundWindow();
        // A closed or minimized game is detached. Resetting lastForeground lets the same window be
        // picked up again once it is restored.
        if(game!=0&&(!IsWindow(game)||IsIconic(game))){Detach();lastForeground=0;}
        if(foreground==0)return;
        if(IsGameOrLaptop(foreground))
        {
            if(laptop.Editing)
            {
                // While editing, laptop focus completes a pending editor focus, and a switch back
                // to the game ends editing.
                if(foreground==laptop.Handle&&laptop.WaitingForEditorFocus)laptop.FocusEditor();
                else if(foreground==game&&!laptop.WaitingForEditorFocus)laptop.EndEditor();
            }
            if(laptop.Visible)PlaceLaptop();
            if(foreground==laptop.Handle)
            {
                laptop.ConfinePointer();
                if(ExclusiveMouse)laptop.SetInputHint(null);
            }
            return;
        }
        // The same non-game window as last tick needs no work.
        if(foreground==lastForeground)return;
        bool wasGame=game!=0;Detach();lastForeground=foreground;
        // Lookup failures leave processName null, so the window is treated as a non-game window.
        string? processName=null;if(foreground!=0){GetWindowThreadProcessId(foreground,out uint processId);try{using var process=Process.GetProcessById(checked((int)processId));processName=process.ProcessName.ToLowerInvariant();}catch(Exception ex)when(ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception){}}
        // If binding fails, game stays zero. lastForeground is already set, so there is no retry
        // until focus changes.
        if(processName is "eurotrucks2" or "amtrucks"){if(BindGameKeys()){game=foreground;gameProcess=processName;SimulatorFocused?.Invoke(processName);status($"{(processName=="amtrucks"?"ATS":"ETS2")} · {showKey} Laptop · {mouseKey} Mausmodus");}else status("Tastenkombination belegt. In der Fahrer-App eine andere Belegung wählen.");return;}
        if(wasGame)status($"Im Spielfenster: {showKey} Laptop · {mouseKey} Mausmodus");
    }
    private bool PlaceLaptop()
    {
        // The client area must be at least 100×100 pixels. Returning false keeps KeyPressed from
        // showing the laptop.
        if(!GetClientRect(game,out Rect client)||client.Right<100||client.Bottom<100)return false;Point origin=Point.Empty;if(!ClientToScreen(game,ref origin))return false;
        // Sizes scale with window DPI, clamped to at least 1. At 144 DPI the scale is 1.5, the
        // margin 18 and the width min(870, client width − 36).
        double dpi=Math.Max(1,GetDpiForWindow(game)/96.0);int margin=(int)(12*dpi);int width=Math.Min((int)(580*dpi),client.Right-margin*2);int height=Math.Min((int)(410*dpi),client.Bottom-margin*2);var bounds=new Rectangle(origin.X+client.Right-width-margin,origin.Y+client.Bottom-height-margin,width,height);
        // Bounds are only assigned when they actually change.
        if(bounds!=laptop.Bounds)laptop.Bounds=bounds;return true;
    }
	internal void ShowNotification(string message,QuickSaveGame? simulator=null)
	{
		// A message tied to another simulator is dropped; a null simulator always passes.
		if(simulator is not null&&simulator.ProcessName!=gameProcess)return;
		if(!IsGameOrLaptop(GameOverlayWindow.GetForegroundWindow())||!GetClientRect(game,out Rect client))return;Point origin=Point.Empty;if(!ClientToScreen(game,ref origin))return;
		// A 350×48 base box at the top right; nothing is shown if the client area is narrower than
		// the margins.
		double dpi=Math.Max(1,GetDpiForWindow(game)/96.0);int margin=(int)(12*dpi);int width=Math.Min((int)(350*dpi),client.Right-2*margin);if(width<=0)return;
		notification.Display(message,new Rectangle(origin.X+client.Right-margin-width,origin.Y+margin,width,(int)(48*dpi)));
	}
    private void KeyPressed(bool mouseKeyPressed)
    {
        // Hotkeys act only while the game or laptop is in front and no editing is active.
        if(!IsGameOrLaptop(GameOverlayWindow.GetForegroundWindow()))return;
        if(laptop.Editing&&!laptop.WaitingForEditorFocus)return;
        if(!mouseKeyPressed)
        {
            // The show key toggles the laptop; hiding also leaves mouse mode.
            if(laptop.Visible){LeaveMouseMode();laptop.Hide();return;}
            if(PlaceLaptop())laptop.Show();
            return;
        }
        if(!laptop.Visible)return;
        // The mouse key retries a pending editor focus instead of toggling mode.
        if(laptop.WaitingForEditorFocus){laptop.FocusEditor();return;}
        if(laptop.AcceptsInput)LeaveMouseMode();else
        {
            laptop.SetPointerTarget(game,ExclusiveMouse);laptop.SetMouseMode(true,showKey,mouseKey);
            // With exclusive mouse, a hint asks for a click unless the laptop is already in front.
            // Otherwise a missing camera plugin or missing raw mouse input produces its own hint.
            laptop.SetInputHint(ExclusiveMouse?GameOverlayWindow.GetForegroundWindow()==laptop.Handle?null:"Zum Bedienen in den Laptop klicken.":
                                 !laptop.CameraPluginConnected?"Kameraschutz: Eingabe-Plugin installieren und Spiel neu starten.":
                                 laptop.RawMouseAvailable?null:"Mauszeiger im Spielmenü verwenden.");
        }
    }
    /// <summary>
    /// The timer stops first so RefreshGame cannot run during teardown, then handlers are removed
    /// before detaching and disposing.
    /// </summary>
    public void Dispose()
    {timer.Stop();timer.Dispose();laptop.Shortcut-=KeyPressed;laptop.EditingChanged-=EditingChanged;LeaveMouseMode();Detach();notification.Dispose();laptop.Dispose();}
}
