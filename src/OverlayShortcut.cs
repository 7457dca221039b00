/*
 * Wraps one key chord for the overlay, decides which chords may be assigned, and builds a display
 * name from the key's scan code through user32, with German modifier prefixes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FahrerApp;

internal sealed record OverlayShortcut(Keys Value)
{
    /// <summary>Keine Taste belegt.</summary>
    internal static readonly OverlayShortcut Unassigned = new(Keys.None);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint key, uint mapType);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameTextW(int key, StringBuilder text, int size);

    internal static bool IsModifier(Keys key) => key is
        Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin or
        Keys.LShiftKey or Keys.RShiftKey or Keys.LControlKey or Keys.RControlKey or
        Keys.LMenu or Keys.RMenu;

    /// <summary>
    /// A chord is accepted only if its key code lies from Back up to below 255, is not a modifier
    /// or F12, and no flags other than Shift, Control and Alt are set; Ctrl+F12 is therefore
    /// rejected.
    /// </summary>
    internal static bool CanAssign(Keys chord)
    {
        var key = chord & Keys.KeyCode;
        var physical = (int)key;
        return physical >= (int)Keys.Back && physical < 255 &&
            !IsModifier(key) && key != Keys.F12 &&
            (int)(chord & ~(Keys.KeyCode | Keys.Shift | Keys.Control | Keys.Alt)) == 0;
    }

    internal static OverlayShortcut FromStored(Keys chord) =>
        CanAssign(chord) ? new(chord) : Unassigned;

    public override string ToString()
    {
        if (Value == Keys.None) return "Nicht belegt";
        var key = Value & Keys.KeyCode;
        // Map type 4 returns the extended scan code; an 0xE0 prefix in the high byte becomes bit
        // 24, the extended-key flag in the lParam layout GetKeyNameTextW reads.
        var scanCode = MapVirtualKeyW((uint)key, 4);
        var lParam = (int)(scanCode & 0xff) << 16;
        if ((scanCode >> 8) == 0xe0) lParam |= 1 << 24;
        var text = new StringBuilder(64);
        // Without a scan code or key name, the Keys enum name is used instead.
        var name = scanCode != 0 && GetKeyNameTextW(lParam, text, text.Capacity) > 0
            ? text.ToString() : key.ToString();
        return (Value.HasFlag(Keys.Control) ? "Strg+" : "") +
            (Value.HasFlag(Keys.Shift) ? "Umschalt+" : "") +
            (Value.HasFlag(Keys.Alt) ? "Alt+" : "") + name;
    }
}
