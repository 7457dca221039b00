/*
 * Runs a Python helper as a child process for two jobs: reading a depot and cargo catalog from the
 * game's quicksave, and watching for a quicksave to write a dispatch and a local receipt file.
 * Each stdout line is a JSON QuickSaveResult, and the last line is the final answer. Intermediate
 * "waiting_for_quicksave" lines fire a callback. Watch checks both the final answer and the
 * receipt file, read back through Receipt, against the ticket. Cancellation closes the child's
 * stdin, and the child's process tree is killed if it is still running when Run ends.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FahrerApp;

/// <summary>
/// Snake_case fields get explicit JSON names; the rest match through the web serializer defaults.
/// </summary>
internal sealed record QuickSaveResult(string Status, string? Error, string? Code, string? Note, [property: JsonPropertyName("dispatch_id")] int? DispatchId, Guid? Key, Depot[]? Depots, string[]? Cargos, [property: JsonPropertyName("save_path")] string? SavePath, [property: JsonPropertyName("save_size")] long? SaveSize, [property: JsonPropertyName("save_mtime_ns")] long? SaveMtimeNs, string Game, [property: JsonPropertyName("game_cargo")] string? GameCargo = null)
{
    /// <summary>Unversionierte Ergebnisse gehören zum Ursprungsspiel.</summary>
    internal bool IsFor(QuickSaveGame game) => QuickSaveGame.From(Game ?? "ets2") == game;

    // Der aktuelle Spielstand ist metadata-only.
    internal bool MatchesCurrentSave(string home)
    {
        // Matches only a fully qualified path that, relative to home, is exactly
        // profiles/<even-length hex name>/save/quicksave/game.sii, with equal size and write time.
        if (SavePath is null || !Path.IsPathFullyQualified(SavePath)) return false;
        try
        {
            var save = new FileInfo(SavePath);
            // A path outside home becomes relative with a leading "..", so the pattern fails.
            if (Path.GetRelativePath(home, save.FullName).Split(Path.DirectorySeparatorChar)
                is not ["profiles", { Length: > 0 } profile,
                    "save", "quicksave", "game.sii"]
                || profile.Length % 2 != 0 || !profile.All(char.IsAsciiHexDigit)) { return false; }
            // Ticks are 100 ns units, so SaveMtimeNs is divided by 100; 1_700_000_000_123_456_789
            // ns becomes 17_000_000_001_234_567 ticks, dropping the last two digits.
            return save.Exists && save.Length == SaveSize
                && (save.LastWriteTimeUtc.Ticks - DateTime.UnixEpoch.Ticks) == SaveMtimeNs / 100;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // I/O, permission or malformed-path errors count as no match rather than failing.
            return false;
        }
    }
}

internal static class QuickSaveAdapter
{
    /// <summary>Die Quittung ist bewusst ausschließlich lokal.</summary>
    internal static string ReceiptPath(string directory, Guid key) =>
        Path.Combine(directory, key.ToString("D") + ".json");

    /// <summary>Quittung lesen; fehlt sie, ergibt das null.</summary>
    internal static QuickSaveResult? Receipt(string directory, QuickSaveTicket ticket)
    {
        var path = ReceiptPath(directory, ticket.Key);
        // A missing receipt is null, but an existing receipt that does not match the ticket
        // throws.
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        var result = JsonSerializer.Deserialize<QuickSaveResult>(stream, JsonSerializerOptions.Web);
        // Status, key, dispatch id, game and game cargo must all agree with the ticket.
        if (result?.Status == "ready_to_load" && result.Key == ticket.Key &&
            result.DispatchId == ticket.DispatchId &&
            result.IsFor(QuickSaveGame.For(ticket.Game)) && result.GameCargo == ticket.GameCargo) return result;
        throw new InvalidDataException("Die lokale QuickSave-Quittung passt nicht zum Auftrag.");
    }

    /// <summary>Depot- und Frachtkatalog aus dem QuickSave des Spiels.</summary>
    internal static async Task<QuickSaveCatalog?> Catalog(
        QuickSaveGame game, string home, CancellationToken ct)
    {
        List<string> args =
        [
            "catalog", "--game", game.Id, "--home", home
        ];
        // With exactly one game process, its start time in Unix seconds is passed; more than one
        // aborts. All process handles are disposed either way.
        var running = Process.GetProcessesByName(game.ProcessName);
        try
        {
            if (running.Length > 1) throw new InvalidOperationException(
                "Mehrere " + game.Name + "-Sitzungen geöffnet.");
            if (running.Length == 1)
            {
                args.Add("--process-start");
                args.Add(new DateTimeOffset(running[0].StartTime).ToUnixTimeSeconds()
                    .ToString(CultureInfo.InvariantCulture));
            }
        }
        finally { foreach (var process in running) process.Dispose(); }
        var result = await Run([.. args], null, ct);
        // A missing quicksave yields null instead of an error; Run does not throw for it because
        // no waiting callback is passed.
        if (result.Code == "no_quicksave") return null;
        if (result.Depots is null || result.Cargos is null || !result.IsFor(game))
            throw new InvalidDataException("Der QuickSave-Katalog ist unvollständig.");
        return new(result.Depots, result.Cargos);
    }

    /// <summary>Den Adapter auf game.sii warten und die Quittung schreiben lassen.</summary>
    internal static async Task Watch(QuickSaveTicket ticket, string directory, Action? waiting,
        CancellationToken ct)
    {
        // Watch needs a route for the source, destination and cargo arguments.
        var route = ticket.Route ?? throw new InvalidOperationException("Die Disposition fehlt.");
        Directory.CreateDirectory(directory);
        var receipt = ReceiptPath(directory, ticket.Key);
        var game = QuickSaveGame.For(ticket.Game);
        // The cargo argument prefers GameCargo; when that is set, the route cargo is passed
        // separately as the base cargo.
        var args = new List<string>(32)
        {
            "watch", "--game", game.Id, "--home", ticket.Home,
            "--process-start", Invariant(ticket.ProcessStart),
            "--since-ns", Invariant(ticket.SinceNs), "--dispatch-id", Invariant(ticket.DispatchId),
            "--key", ticket.Key.ToString("D"), "--parent-stdin", "--timeout", "3600",
            "--receipt", receipt, "--source-city", route.SourceCity,
            "--source-company", route.SourceCompany, "--dest-city", route.DestCity,
            "--dest-company", route.DestCompany,
            "--cargo", ticket.GameCargo ?? route.Cargo,
            "--urgency", Invariant(ticket.Urgency.Value), "--unit-count", Invariant(ticket.UnitCount.Value)
        };
        if (ticket.GameCargo is not null) args.AddRange(["--base-cargo", route.Cargo]);
        var result = await Run([.. args], waiting, ct);
        // Both the final stdout answer and the receipt file must confirm the write before Watch
        // returns.
        if (result.Status != "ready_to_load" || result.DispatchId != ticket.DispatchId ||
            result.Key != ticket.Key || !result.IsFor(game) || result.GameCargo != ticket.GameCargo ||
            Receipt(directory, ticket) is null)
            throw new InvalidDataException("Der QuickSave-Adapter hat den Schreibvorgang nicht bestätigt.");
    }

    /// <summary>Python-Prozess starten, Stdout als JSON, Fortschritt zeilengetrennt lesen.</summary>
    private static async Task<QuickSaveResult> Run(string[] args, Action? waiting, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var start = SpielstandAdapter.PythonHelper("ets2_dispatcher.py");
        // Stdin is redirected so cancellation can close it.
        start.RedirectStandardInput = true;
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Python konnte nicht gestartet werden.");
        using var cancellation = ct.Register(() =>
        {
            try { process.StandardInput.Close(); } catch (IOException) { }
        });
        // Stderr is read concurrently from the start so a full error pipe cannot stall the child
        // while stdout is read.
        var errorTask = process.StandardError.ReadToEndAsync();
        try
        {
            QuickSaveResult? final = null;
            // Each line replaces the previous one, so only the last parsed line counts. A line
            // that parses to null throws.
            while (await process.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                final = JsonSerializer.Deserialize<QuickSaveResult>(line, JsonSerializerOptions.Web)
                    ?? throw new InvalidDataException("Leere Antwort vom QuickSave-Adapter.");
                if (final.Status == "waiting_for_quicksave") waiting?.Invoke();
            }
            await process.WaitForExitAsync(ct);
            var stderr = (await errorTask).Trim();
            // A nonzero exit throws with the last line's error, else stderr, else a generic
            // message. A catalog run without a callback that reports no_quicksave is the
            // exception.
            if (process.ExitCode != 0 && (waiting is not null || final?.Code != "no_quicksave"))
                throw new InvalidOperationException(final?.Error
                    ?? (stderr.Length == 0 ? "QuickSave-Verarbeitung fehlgeschlagen." : stderr));
            // A clean exit with no output lines is still an error.
            if (final is null) throw new InvalidDataException("Keine Antwort vom QuickSave-Adapter.");
            return final;
        }
        finally
        {
            // After an exception or cancellation the child may still run; its tree is killed and
            // awaited without a token, so disposal follows exit.
            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                await process.WaitForExitAsync(CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps numeric arguments free of locale separators.
    /// </summary>
    internal static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);
}
