/*
 * Describes the two supported truck simulator games by id, process name and Documents subfolder.
 * From maps an id without regard to case to a known game, or to null. For throws
 * InvalidDataException instead, for callers that need a valid game.
 */
namespace FahrerApp;

internal sealed record QuickSaveGame(string Id, string ProcessName, string DocumentsFolder)
{
    internal static readonly QuickSaveGame Ets2 = new("ets2", "eurotrucks2", "Euro Truck Simulator 2");
    internal static readonly QuickSaveGame Ats = new("ats", "amtrucks", "American Truck Simulator");
    /// <summary>
    /// For example, "ets2" becomes "ETS2".
    /// </summary>
    internal string Name => Id.ToUpperInvariant();
    /// <summary>
    /// Worked out on each access from the current user's Documents folder.
    /// </summary>
    internal string DefaultHome =>
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), DocumentsFolder);
    internal static QuickSaveGame? From(string? id)
        => id?.ToLowerInvariant() switch
        {
            "ets2" => Ets2,
            "ats" => Ats,
            _ => null,
        };
    internal static QuickSaveGame For(string? id)
        => From(id) ?? throw new System.IO.InvalidDataException("Der QuickSave-Auftrag enthält ein unbekanntes Spiel.");
}
