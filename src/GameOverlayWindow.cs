/*
 * Hosts a borderless, always-on-top overlay that normally never takes focus and lets clicks fall
 * through until SetPointerTarget names a game window. In the default mode the game keeps focus,
 * and raw mouse input (or plain mouse messages as a fallback) is turned into the overlay's own
 * mouse events, with a drawn pointer when the real cursor can't be used. In exclusive or keyboard
 * mode the overlay becomes activatable and confines the Windows cursor to PointerBounds.
 * ApplyInputMode keeps styles, clip and raw-input registration in step after each mode change, and
 * hotkeys reach callers through Shortcut.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;

namespace FahrerApp
{
    // Unauffälliges Host-Fenster ohne Aktivieren und ohne Fokusklau.
    internal class GameOverlayWindow : Form
    {
        /// <summary>
        /// Extended style bits; CreateParams sets them at creation and ApplyInputMode rewrites them
        /// on the live handle, so both must follow the same rules.
        /// </summary>
        private const int NoActivate = 0x08000000;
        private const int ToolWindow = 0x00000080;
        private const int Layered = 0x00080000;
        private const int Transparent = 0x00000020;
        private const int ShowKeyId = 1;
        private const int MouseKeyId = 2;
        private nint pointerGame;
        /// <summary>
        /// Held named mutex; a mutex belongs to the thread that acquired it, so it must be released
        /// on that same thread.
        /// </summary>
        private Mutex? cameraLock;
        private bool keyboardMode;
        private bool exclusivePointer;
        /// <summary>
        /// Clip this window set, remembered so ReleasePointer clears only its own clip and
        /// ConfinePointer can skip redundant updates.
        /// </summary>
        private Rectangle? cursorClip;
        /// <summary>
        /// Synthesized client-space position, non-null only while raw deltas drive the pointer;
        /// DrawPointer paints it.
        /// </summary>
        private Point? virtualPointer;
        private Point? lastPointer;


        [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
        [DllImport("user32.dll")] protected static extern bool SetForegroundWindow(nint hwnd);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
        [DllImport("user32.dll")] private static extern int GetWindowLongW(nint hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLongW(nint hwnd, int index, int value);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
        [DllImport("user32.dll")] private static extern bool RegisterRawInputDevices(ref RawDevice device, uint count, uint size);
        [DllImport("user32.dll")] private static extern uint GetRawInputData(nint input, uint command, out MousePacket packet, ref uint size, uint headerSize);
        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
        [DllImport("user32.dll")] private static extern bool GetClipCursor(out ClipRect rect);
        private struct RawDevice { public ushort Page; public ushort Usage; public uint Flags; public nint Target; }

        private struct RawHeader { public uint Type; public uint Size; public nint Device; public nint WParam; }

        /// <summary>
        /// RAWMOUSE layout: Flags is usFlags, Buttons the button-flag word at offset 4, X and Y the
        /// last motion values.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        private struct RawMouse { [FieldOffset(0)] public ushort Flags; [FieldOffset(4)] public ushort Buttons; [FieldOffset(12)] public int X; [FieldOffset(16)] public int Y; }

        private struct MousePacket { public RawHeader Header; public RawMouse Mouse; }

        private struct CursorInfo { public int Size; public int Flags; public nint Cursor; public Point Position; }

        private struct ClipRect { public int Left; public int Top; public int Right; public int Bottom; }

        internal event Action<bool>? Shortcut;
        internal bool CameraPluginConnected => cameraLock is not null;
        internal bool AcceptsInput => pointerGame != 0;
        internal bool UsesWindowsPointer => AcceptsInput && (exclusivePointer || keyboardMode);
        protected GameOverlayWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
        }
        protected override bool ShowWithoutActivation => true;
        /// <summary>
        /// Gives a new handle the same rules ApplyInputMode applies later: always a layered tool
        /// window, non-activating unless the real pointer is used, hit-test transparent without a
        /// target.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= ToolWindow | Layered;
                if (!UsesWindowsPointer) p.ExStyle |= NoActivate;
                if (!AcceptsInput) p.ExStyle |= Transparent;
                return p;
            }
        }

        /// <summary>
        /// Reads whether the overlay held the foreground before clearing, so focus can return to
        /// the old game window if it is still visible and not minimized. The camera mutex is
        /// released first, then re-acquired only for a non-exclusive target whose process created
        /// it, waiting at most 100 ms; an abandoned mutex still counts as acquired. ApplyInputMode
        /// must precede ActivatePointer, since activation needs NoActivate cleared.
        /// </summary>
        internal void SetPointerTarget(nint game, bool exclusive)
        {
            nint old = pointerGame;
            bool focused = game == 0 && old != 0 && GetForegroundWindow() == Handle;
            pointerGame = game;
            exclusivePointer = game != 0 && exclusive;
            ReleaseCameraLock();
            if (game != 0 && !exclusivePointer)
            {
                GetWindowThreadProcessId(game, out uint pid);
                if (Mutex.TryOpenExisting(@"Local\CALLARELFirmenTool.LaptopMouse." + pid, out var owner))
                {
                    bool acquired = false;
                    try { acquired = owner.WaitOne(100); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (acquired) cameraLock = owner;
                    else owner.Dispose();
                }
            }
            ApplyInputMode();
            if (exclusivePointer) ActivatePointer();
            if (focused && IsWindowVisible(old) && !IsIconic(old)) SetForegroundWindow(old);
        }

        /// <summary>
        /// The focus check is taken before the change; leaving keyboard mode with the overlay in
        /// front and no exclusive target hands focus back to the game.
        /// </summary>
        protected void SetKeyboardMode(bool enable)
        {
            bool release = !enable && !exclusivePointer && pointerGame != 0 && GetForegroundWindow() == Handle;
            keyboardMode = enable;
            ApplyInputMode();
            if (release && IsWindowVisible(pointerGame) && !IsIconic(pointerGame)) SetForegroundWindow(pointerGame);
        }
        /// <summary>
        /// Windows may refuse the foreground change, so it is checked again; false means the mode
        /// forbids activation or the request failed.
        /// </summary>
        internal bool ActivatePointer()
        {
            if (!UsesWindowsPointer) return false;
            if (GetForegroundWindow() != Handle) SetForegroundWindow(Handle);
            if (GetForegroundWindow() != Handle) return false;
            ConfinePointer();
            return true;
        }

        protected virtual Rectangle PointerBounds => ClientRectangle;

        /// <summary>
        /// Clips only while visible, in a real-pointer mode and in front, and skips empty areas or
        /// an unchanged clip. A cursor outside is centered: an area at (100,200) sized 400x300 puts
        /// it at (300,350).
        /// </summary>
        internal void ConfinePointer()
        {
            if (!Visible || !UsesWindowsPointer || GetForegroundWindow() != Handle) return;
            Rectangle area = RectangleToScreen(PointerBounds);
            if (area.Width <= 0 || area.Height <= 0 || (cursorClip == area && Cursor.Clip == area)) return;
            Point cursor = Cursor.Position;
            Cursor.Clip = area;
            cursorClip = area;
            if (!area.Contains(cursor)) Cursor.Position = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
        }
        /// <summary>
        /// Clears the system clip only if it is still this window's own, leaving another window's
        /// clip alone.
        /// </summary>
        private void ReleasePointer()
        { if (cursorClip is { } area) { if (Cursor.Clip == area) Cursor.Clip = Rectangle.Empty; cursorClip = null; } }

        private void ReleaseCameraLock()
        {
            if (cameraLock is null) return;
            cameraLock.ReleaseMutex();
            cameraLock.Dispose();
            cameraLock = null;
        }
        protected override void OnDeactivate(EventArgs e) { ReleasePointer(); base.OnDeactivate(e); }
        /// <summary>
        /// Rewrites GWL_EXSTYLE (-20); flags 0x37 are NOSIZE, NOMOVE, NOZORDER, NOACTIVATE and
        /// FRAMECHANGED, applying the style without moving or activating. Raw input is registered
        /// only in the focus-keeping mode with a target.
        /// </summary>
        private void ApplyInputMode()
        {
            int style = GetWindowLongW(Handle, -20);
            style = UsesWindowsPointer ? style & ~NoActivate : style | NoActivate;
            style = AcceptsInput ? style & ~Transparent : style | Transparent;
            SetWindowLongW(Handle, -20, style);
            SetWindowPos(Handle, 0, 0, 0, 0, 0, 0x37);
            if (!UsesWindowsPointer) ReleasePointer();
            ConfigureRawMouse(AcceptsInput && !UsesWindowsPointer);
        }

        /// <summary>
        /// All-or-nothing: Keys.None skips a slot, and any failed registration unregisters both.
        /// </summary>
        internal bool BindKeys(Keys show, Keys mouse)
        {
            UnbindKeys();
            if ((show == Keys.None || Register(ShowKeyId, show))
                && (mouse == Keys.None || Register(MouseKeyId, mouse))) return true;
            UnbindKeys(); return false;
        }
        /// <summary>
        /// Maps modifiers to MOD_CONTROL, MOD_SHIFT and MOD_ALT; KeyCode leaves the bare
        /// virtual-key code.
        /// </summary>
        private bool Register(int id, Keys chord)
        {
            uint mods = 0x4000; // MOD_NOREPEAT
            if (chord.HasFlag(Keys.Control)) mods |= 0x0002;
            if (chord.HasFlag(Keys.Shift)) mods |= 0x0004;
            if (chord.HasFlag(Keys.Alt)) mods |= 0x0001;
            return RegisterHotKey(Handle, id, mods, (uint)(chord & Keys.KeyCode));
        }
        internal void UnbindKeys()
        { if (!IsHandleCreated) return; UnregisterHotKey(Handle, ShowKeyId); UnregisterHotKey(Handle, MouseKeyId); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Alt+F4 is swallowed while a game is targeted and reported like the show hotkey, so
            // it doesn't close the overlay.
            if (AcceptsInput && keyData == (Keys.F4 | Keys.Alt)) { Shortcut?.Invoke(false); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message message)
        {
            switch (message.Msg)
            {
                // WM_MOUSEACTIVATE answered with MA_NOACTIVATE so clicks don't take focus.
                case 0x0021 when !UsesWindowsPointer: message.Result = (nint)3; break; // MA_NOACTIVATE
                // WM_NCHITTEST answered HTTRANSPARENT so clicks reach the window below.
                case 0x0084 when !AcceptsInput: message.Result = (nint)(-1); break; // HTTRANSPARENT
                // WM_INPUT is used only while the game is in front, and still goes to the base
                // procedure for system cleanup.
                case 0x00FF:
                    if (RawMouseAvailable && Visible && GetForegroundWindow() == pointerGame)
                        ReadMousePacket(message.LParam);
                    base.WndProc(ref message);
                    break;
                case 0x0312:
                    if ((int)message.WParam == ShowKeyId || (int)message.WParam == MouseKeyId)
                        Shortcut?.Invoke((int)message.WParam == MouseKeyId);
                    break;
                // Mouse messages never reach the base class in the focus-keeping mode; they become
                // events only when raw input is off.
                case int m when m >= 0x0200 && m <= 0x020E && !UsesWindowsPointer:
                    if (AcceptsInput && !RawMouseAvailable && GetForegroundWindow() == pointerGame)
                        LegacyPointer(message.Msg, message.LParam);
                    break;
                case 0x02A3 when RawMouseAvailable: // WM_MOUSELEAVE from TrackMouseEvent
                    break;
                default:
                    base.WndProc(ref message);
                    break;
            }
        }
        /// <summary>
        /// Releases the mutex, clip, raw input and hotkeys while the handle still exists.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseCameraLock();
                ReleasePointer();
                ConfigureRawMouse(false);
                UnbindKeys();
            }
            base.Dispose(disposing);
        }
        internal bool RawMouseAvailable { get; private set; }
        /// <summary>
        /// Usage page 1, usage 2 is the mouse; 0x100 (RIDEV_INPUTSINK) delivers input while the
        /// overlay is not in front, 0x1 with a null target unregisters. Pointer state resets on
        /// every call, and an empty packet places the pointer at once if the game is in front.
        /// </summary>
        private void ConfigureRawMouse(bool enable)
        {
            if (RawMouseAvailable != enable)
            {
                var device = new RawDevice
                {
                    Page = 0x01,
                    Usage = 0x02,
                    Flags = enable ? 0x00000100u : 0x00000001u,
                    Target = enable ? Handle : 0
                };
                RawMouseAvailable = RegisterRawInputDevices(ref device, 1,
                    (uint)Marshal.SizeOf<RawDevice>()) && enable;
            }
            lastPointer = virtualPointer = null;
            if (RawMouseAvailable && GetForegroundWindow() == pointerGame) UpdatePointer(default);
            Invalidate();
        }

        private void ReadMousePacket(nint input)
        {
            uint size = (uint)Marshal.SizeOf<MousePacket>();
            // RID_INPUT read; anything but a full-size mouse packet (type 0) is ignored.
            if (GetRawInputData(input, 0x10000003, out var packet, ref size,
                    (uint)Marshal.SizeOf<RawHeader>()) == size && packet.Header.Type == 0) UpdatePointer(packet.Mouse);
        }
        /// <summary>
        /// Uses the real cursor only when it is showing and its clip covers the overlay's client
        /// area on screen; otherwise null selects the virtual pointer. If GetClipCursor fails,
        /// visibility alone decides.
        /// </summary>
        private void UpdatePointer(RawMouse mouse)
        {
            var cursor = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
            bool available = GetCursorInfo(ref cursor) && (cursor.Flags & 0x00000001) != 0;
            if (available && GetClipCursor(out var clip)) available = Rectangle.FromLTRB(
                clip.Left, clip.Top, clip.Right, clip.Bottom).Contains(
                RectangleToScreen(ClientRectangle));
            DispatchPointer(mouse, available ? PointToClient(cursor.Position) : null);
        }

        private void DispatchPointer(RawMouse mouse, Point? desktopPointer)
        {
            Point p;
            if (desktopPointer is { } observed)
            {
                p = observed;
                if (virtualPointer is not null) { virtualPointer = null; Invalidate(); }
            }
            else
            {
                int xMax = Math.Max(0, ClientSize.Width - 1);
                int yMax = Math.Max(0, ClientSize.Height - 1);
                var current = virtualPointer ?? new Point(xMax / 2, yMax / 2);
                // Absolute packets scale 0..65535 onto the client, relative ones add deltas, then
                // both clamp. A 801x601 client starts at (400,300); delta (+30,-500) gives
                // (430,-200), clamped to (430,0). Absolute X 32768 gives 32768*800/65535 = 400;
                // long keeps that product from overflowing.
                bool absolute = (mouse.Flags & 0x01) != 0;
                long x = absolute ? (long)mouse.X * xMax / 65535 : current.X + mouse.X;
                long y = absolute ? (long)mouse.Y * yMax / 65535 : current.Y + mouse.Y;
                p = new Point((int)Math.Clamp(x, 0, xMax), (int)Math.Clamp(y, 0, yMax));
                if (virtualPointer != p)
                {
                    virtualPointer = p;
                    Invalidate();
                }
            }
            if (lastPointer != p)
            {
                lastPointer = p;
                OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            }
            // Flag 0x1 is left down, 0x2 left up; one packet can carry both, giving down then up.
            if ((mouse.Buttons & 0x0001) != 0) OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            if ((mouse.Buttons & 0x0002) != 0) OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        }

        private void LegacyPointer(int message, nint coordinates)
        {
            // lParam holds signed 16-bit client coordinates, so positions left of or above the
            // window stay negative; a double-click counts as another press.
            int x = unchecked((short)(long)coordinates), y = unchecked((short)((long)coordinates >> 16));
            switch (message)
            {
                case 0x0200: OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); break;
                case 0x0201 or 0x0203:
                    OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                    break;
                case 0x0202: OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); break;
            }
        }

        /// <summary>
        /// Subclasses call this while painting; the Invalidate calls above repaint when the virtual
        /// pointer moves or disappears.
        /// </summary>
        protected void DrawPointer(Graphics g)
        {
            if (virtualPointer is not { } p) return;
            Cursors.Default.Draw(g, new Rectangle(p, Cursors.Default.Size));
        }
    }
}
