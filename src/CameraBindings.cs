using System.Text;
using System.Text.RegularExpressions;

namespace FahrerApp;

/// <summary>Prepares a profile's controls.sii so the game camera stays still while the laptop has the mouse.</summary>
internal static class CameraBindings
{
    // The game's input plugin registers the device `callarel.laptop_mouse` as "laptop"; its channel
    // laptop.pointer is 1 while this app holds the LaptopMouse mutex of the game process (see
    // GameOverlayWindow.SetPointerTarget). Each mix reading mouse.x/mouse.y becomes (expr)*(1-laptop.pointer?0),
    // so it is zeroed while the laptop has the pointer and, through ?0, unchanged when the plugin is missing.
    private const string Device = "device laptop `callarel.laptop_mouse`";
    private const string Gate = "*(1-laptop.pointer?0)";

    private static readonly Regex Entry = new(@"^(\s*)config_lines\[\d+\]:\s*""(.*)""\s*$");
    private static readonly Regex Count = new(@"^(\s*config_lines:\s*)\d+");
    private static readonly Regex MouseMix = new(@"^mix (\S+) `(.*\bmouse\.[xy]\b.*)`$");

    /// <summary>Returns false when the file is already set up; the original is kept as .bak beside it.</summary>
    internal static bool Install(string path)
    {
        string text = File.ReadAllText(path);
        // Binary or encrypted profile files cannot be edited line by line.
        if (!text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("SiiNunit", StringComparison.Ordinal))
            throw new InvalidDataException($"„{Path.GetFileName(path)}“ ist keine lesbare SII-Textdatei (binär oder verschlüsselt).");
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        List<string> lines = [.. text.Split('\n').Select(line => line.TrimEnd('\r'))];
        List<string> entries = [];
        int first = -1;
        string indent = " ";
        for (int i = 0; i < lines.Count; i++)
        {
            var match = Entry.Match(lines[i]);
            if (!match.Success) continue;
            if (first < 0) (first, indent) = (i, match.Groups[1].Value);
            entries.Add(match.Groups[2].Value);
            lines.RemoveAt(i--);
        }
        if (entries.Contains(Device)) return false;
        int gated = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            var mix = MouseMix.Match(entries[i]);
            if (!mix.Success) continue;
            entries[i] = $"mix {mix.Groups[1].Value} `({mix.Groups[2].Value}){Gate}`";
            gated++;
        }
        if (gated == 0)
            throw new InvalidDataException($"„{Path.GetFileName(path)}“ enthält keine mit der Maus gesteuerte Kamerabelegung (mouse.x/mouse.y).");
        // The device joins the other devices, ahead of the mixes that read it.
        entries.Insert(entries.FindLastIndex(entry => entry.StartsWith("device ", StringComparison.Ordinal)) + 1, Device);
        lines.InsertRange(first, entries.Select((entry, i) => $"{indent}config_lines[{i}]: \"{entry}\""));
        for (int i = 0; i < lines.Count; i++)
            lines[i] = Count.Replace(lines[i], match => match.Groups[1].Value + entries.Count);
        File.Copy(path, path + ".bak", true);
        File.WriteAllText(path, string.Join(newline, lines), new UTF8Encoding(false));
        return true;
    }
}
