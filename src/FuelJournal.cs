/*
 * Finds quicksave and autosave files for each hex-named profile under two game folders, copies
 * each save while checking that its write time stays the same, runs an external decoder when the
 * copy starts with one of two binary headers, and reads the litre and price counters from its
 * economy block. Sync groups saves by game and hashed profile, reads those newer than the last
 * recorded save time, and compares each reading with the previous observation to decide whether a
 * refuel happened, queueing a sample in LocalState. It then posts every queued sample, records
 * refuels as transfers shaped by the server's receipt, advances the per-profile save time and
 * persists after each step. Sync returns null as soon as state.FuelSaveTimes has been replaced by
 * a different dictionary object.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FahrerApp;

/// <summary>Reads the fuel counters from game saves, records refuelling and reports it to the account.</summary>
internal static class FuelJournal
{
    /// <summary>
    /// Resolved against the application's base directory and started only for saves whose header
    /// matches.
    /// </summary>
    private static readonly string Decoder = Path.Combine(
        AppContext.BaseDirectory, "third-party", "decrypt-truck", "decrypt_truck_windows.exe");

    /// <summary>
    /// SavedUs is the file's last write time in microseconds since the Unix epoch, and Profile is a
    /// hash rather than the folder name.
    /// </summary>
    internal sealed record Save(string Game, string Profile, string Path, long SavedUs);

    /// <summary>
    /// Ticks are 100 ns, so dividing by 10 yields microseconds: a write one second after the epoch
    /// is 10,000,000 ticks, giving 1,000,000.
    /// </summary>
    private static long SaveTime(string path) =>
        (File.GetLastWriteTimeUtc(path).Ticks - DateTime.UnixEpoch.Ticks) / 10;

    internal static List<Save> FindSaves(string documents)
    {
        List<Save> saves = [];
        foreach (var (code, folder) in new[] { ("ets2", "Euro Truck Simulator 2"), ("ats", "American Truck Simulator") })
        {
            string profiles = Path.Combine(documents, folder, "profiles");
            if (!Directory.Exists(profiles)) continue;
            foreach (string directory in Directory.EnumerateDirectories(profiles))
            {
                string id = Path.GetFileName(directory);
                string save = Path.Combine(directory, "save");
                // Folder names must have an even number of hex digits: "4A6F" passes, while "4A6"
                // and "name" are skipped.
                if (id.Length % 2 != 0 || !id.All(Uri.IsHexDigit) || !Directory.Exists(save)) continue;
                // Upper-casing first makes "4a6f" and "4A6F" produce the same 64-character
                // lowercase hash.
                string hash = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(id.ToUpperInvariant()))).ToLowerInvariant();
                foreach (string slot in Directory.EnumerateDirectories(save))
                {
                    string name = Path.GetFileName(slot);
                    // Only quicksave, autosave and autosave_ slots are read, so other save slots
                    // are ignored.
                    if (name is not "quicksave" && name is not "autosave" && !name.StartsWith("autosave_", StringComparison.Ordinal)) continue;
                    string game = Path.Combine(slot, "game.sii");
                    if (File.Exists(game)) saves.Add(new Save(code, hash, game, SaveTime(game)));
                }
            }
        }
        return saves;
    }

    internal sealed record Totals(uint Litres, uint Paid);

    /// <summary>
    /// Skips lines until one starting "economy :" and ending in "{", then reads counters until the
    /// first "}" line or until both are found, and throws InvalidDataException if either is
    /// missing.
    /// </summary>
    internal static Totals Parse(TextReader reader)
    {
        bool inside = false;
        uint? litres = null, paid = null;
        while (reader.ReadLine() is { } raw)
        {
            string line = raw.Trim();
            if (!inside) { inside = line.StartsWith("economy :", StringComparison.Ordinal) && line.EndsWith('{'); continue; }
            if (line == "}") break;
            if (line.StartsWith("total_fuel_litres:", StringComparison.Ordinal)) litres = Counter(line);
            else if (line.StartsWith("total_fuel_price:", StringComparison.Ordinal)) paid = Counter(line);
            if (litres is not null && paid is not null) break;
        }
        return litres is { } totalLitres && paid is { } totalPaid
            ? new Totals(totalLitres, totalPaid)
            : throw new InvalidDataException("Im Spielstand fehlen gültige Tankzähler.");
    }

    /// <summary>
    /// Parses the text after the first colon with NumberStyles.None, so "total_fuel_price: 1234"
    /// gives 1234, while "-5", "1.5" or values above uint.MaxValue throw.
    /// </summary>
    private static uint Counter(string line) =>
        uint.TryParse(line.AsSpan(line.IndexOf(':') + 1).Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint value)
            ? value
            : throw new InvalidDataException("Ungültiger Tankzähler im Spielstand.");

    internal static async Task<Totals> ReadAsync(Save save, CancellationToken ct)
    {
        // Each read gets its own temporary directory, which the finally block empties and removes.
        DirectoryInfo temp = Directory.CreateTempSubdirectory("scs-fuel-");
        string copy = Path.Combine(temp.FullName, "game.sii");
        string decoded = Path.Combine(temp.FullName, "decoded.sii");
        try
        {
            // FileShare.Delete lets the game replace or delete the save while this copy is in
            // progress.
            using (var input = new FileStream(save.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                // The game replaces its save files, so a different stamp means this copy may mix two versions.
                if (SaveTime(save.Path) != save.SavedUs) throw new IOException("Spielstand wird gerade ersetzt.");
                using var output = File.Create(copy);
                await input.CopyToAsync(output, ct);
                // A second check after copying catches a replacement that happened during the
                // copy.
                if (SaveTime(save.Path) != save.SavedUs) throw new IOException("Spielstand wurde inzwischen ersetzt.");
            }
            byte[] header = new byte[4];
            // ReadExactly throws EndOfStreamException, an IOException, when the copy is shorter
            // than four bytes.
            using (var original = File.OpenRead(copy)) original.ReadExactly(header);
            string readable = copy;
            // Copies without either header are parsed directly as text.
            if (header.AsSpan().SequenceEqual("ScsC"u8) || header.AsSpan().SequenceEqual("BSII"u8))
            {
                var info = new ProcessStartInfo(Decoder)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = temp.FullName,
                };
                info.ArgumentList.Add(copy);
                info.ArgumentList.Add(decoded);
                using Process process = Process.Start(info) ?? throw new IOException("Spielstand-Decoder konnte nicht starten.");
                // The linked token fires on caller cancellation or after 60 seconds, whichever
                // comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(60));
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    // The process is killed and awaited before the finally block deletes its
                    // files; caller cancellation is then rethrown, otherwise the timeout becomes
                    // an IOException.
                    if (!process.HasExited) process.Kill();
                    await process.WaitForExitAsync();
                    ct.ThrowIfCancellationRequested();
                    throw new IOException("Spielstand-Decoder hat das Zeitlimit überschritten.");
                }
                if (process.ExitCode != 0) throw new InvalidDataException("Spielstand konnte nicht gelesen werden.");
                readable = decoded;
            }
            using StreamReader reader = File.OpenText(readable);
            return Parse(reader);
        }
        finally
        {
            File.Delete(copy);
            File.Delete(decoded);
            temp.Delete();
        }
    }

    /// <summary>
    /// Besides the last reading, it keeps the highest litres and price ever seen for the profile.
    /// </summary>
    internal sealed record Observation(long SavedUs, uint Litres, uint Paid, uint HighLitres, uint HighPaid);
    internal sealed record Sample(string Game, string Profile, long SavedUs, uint Litres, uint Paid, bool Refuel, uint? AddedLitres = null, uint? AmountPaid = null)
    {
        /// <summary>
        /// The Id depends only on game, profile and save time, so the pending entry and the later
        /// received entry share it; SavedUs times 10 converts microseconds back to ticks.
        /// </summary>
        internal Transfer Entry(bool received) => new(
            $"fuel:{Game}:{Profile}:{SavedUs}", "fuel", Game,
            DateTimeOffset.UnixEpoch.AddTicks(SavedUs * 10), received, null,
            AddedLitres, AmountPaid);
    }

    internal static async Task<string?> Sync(string documents, Connection api, LocalState state, Action persist, CancellationToken ct)
    {
        var since = state.FuelSaveTimes;
        DateTimeOffset paired = state.PairedAt;
        // Converts the pairing time to the same microsecond scale as SavedUs.
        long pairedAt = (paired.UtcTicks - DateTime.UnixEpoch.Ticks) / 10;
        string? problem = null;
        foreach (var gameSaves in (await Task.Run(() => FindSaves(documents), ct)).GroupBy(s => $"{s.Game}/{s.Profile}"))
        {
            // A profile is fresh only when it has neither a recorded save time nor an observation.
            bool fresh = !since.TryGetValue(gameSaves.Key, out long known);
            Observation? lastSeen = state.FuelObserved.GetValueOrDefault(gameSaves.Key);
            if (lastSeen is not null)
            {
                fresh = false;
                known = Math.Max(known, lastSeen.SavedUs);
            }
            // With a known save time but no observation, the save at exactly that time is read
            // again to rebuild the observation without reporting it.
            bool seedFromLastSave = lastSeen is null && !fresh;
            IEnumerable<Save> candidates = gameSaves.Where(s => s.SavedUs > known || seedFromLastSave && s.SavedUs == known).OrderBy(s => s.SavedUs);
            // The first scan of a profile only takes its newest save.
            if (fresh) candidates = candidates.TakeLast(1);
            foreach (Save save in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // Reference comparison, repeated around each await, abandons the run once the
                // dictionary has been swapped.
                if (state.FuelSaveTimes != since) { return null; }
                Totals totals;
                try { totals = await Task.Run(() => ReadAsync(save, ct), ct); }
                catch (Exception f) when (f is IOException or InvalidDataException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                    problem = $"{save.Game.ToUpperInvariant()}: {f.Message}";
                    continue;
                }
                if (state.FuelSaveTimes != since) { return null; }
                // Example: previous 500 L and 900 paid, both equal to their highs; new 560 L and
                // 1020 paid gives a refuel of 60 L for 120. After an older save was loaded, the
                // previous reading sits below its high, so no refuel is detected.
                bool refuel = lastSeen is not null && save.SavedUs >= pairedAt &&
                    lastSeen.Paid == lastSeen.HighPaid && lastSeen.Litres == lastSeen.HighLitres &&
                    totals.Paid > lastSeen.Paid && totals.Litres >= lastSeen.Litres;
                Sample sample = new(save.Game, save.Profile, save.SavedUs, totals.Litres, totals.Paid, refuel,
                    refuel ? totals.Litres - lastSeen!.Litres : null,
                    refuel ? totals.Paid - lastSeen!.Paid : null);
                // The highs only grow, so loading an older save leaves the observation below them
                // until the counters catch up.
                lastSeen = new Observation(save.SavedUs, totals.Litres, totals.Paid,
                    Math.Max(lastSeen?.HighLitres ?? 0, totals.Litres), Math.Max(lastSeen?.HighPaid ?? 0, totals.Paid));
                state.FuelObserved[gameSaves.Key] = lastSeen;
                // The save already reported only restores the observation.
                if (save.SavedUs == known) { persist(); continue; }
                state.PendingFuel.Add(sample);
                // A refuel is shown at once as a not-yet-received entry.
                if (refuel) state.Remember(state.PendingFuelEntry(sample.Entry(false)));
                persist();
            }
        }
        // Iterates over a snapshot because samples are removed inside the loop.
        foreach (Sample record in state.PendingFuel.ToArray())
        {
            if (state.FuelSaveTimes != since) { return null; }
            // If posting throws, the sample stays queued and its save time is not advanced, so the
            // next Sync sends it again.
            TransferReceipt receipt = await api.PostForReceipt("fuel", JsonSerializer.Serialize(new { game = record.Game, profile = record.Profile, saved_us = record.SavedUs, litres = record.Litres, paid = record.Paid, paired_us = pairedAt }), ct);
            if (state.FuelSaveTimes != since) { return null; }
            var entry = record.Entry(true);
            // The server's verdict on refuel takes precedence over the local one when present.
            if (receipt.Refuel ?? record.Refuel)
            {
                state.Remember(entry with
                {
                    Litres = receipt.Litres ?? entry.Litres,
                    Paid = receipt.Paid ?? entry.Paid,
                    GroupId = receipt.GroupId ?? entry.Id,
                });
            }
            else
            {
                // Drops the local pending entry when the server does not count the sample as a
                // refuel.
                state.Transfers.RemoveAll(t => t.Id == entry.Id && !t.Received);
            }
            state.FuelSaveTimes[$"{record.Game}/{record.Profile}"] = record.SavedUs;
            state.PendingFuel.Remove(record);
            persist();
        }
        return problem;
    }
}
