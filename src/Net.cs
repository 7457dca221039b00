using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FahrerApp;

/// <summary>
/// Each feature flag defaults to false, so a reply that omits it reads as lacking that feature;
/// omitted optional arrays stay null rather than empty.
/// </summary>
internal sealed record Inbox(int V, [property: JsonPropertyName("company_id")] int Company,
    [property: JsonPropertyName("user_id")] int Driver,
    Dispatch[] Dispatches, string? Scope = null, DispatchMessage[]? Messages = null,
    DispatchOffer[]? Offers = null,
    [property: JsonPropertyName("message_replies_supported")]
    bool RepliesSupported = false,
    [property: JsonPropertyName("message_delete_supported")]
    bool DeleteSupported = false,
    [property: JsonPropertyName("fuel_totals_supported")]
    bool FuelTotalsSupported = false,
    [property: JsonPropertyName("recent_transfers")]
    Transfer[]? RecentTransfers = null,
    [property: JsonPropertyName("grouped_starts")]
    bool GroupedStarts = false,
    [property: JsonPropertyName("grouped_tours")]
    bool GroupedTours = false,
    [property: JsonPropertyName("quicksave_supported")]
    bool QuickSaveSupported = false);

internal sealed record CanonicalStart(string Id, DateTimeOffset At);

/// <summary>
/// Fuel fields are null when not sent, and being uint, a negative litre or paid value fails
/// deserialization.
/// </summary>
internal sealed record TransferReceipt(bool Received, bool? Refuel, uint? Litres, uint? Paid,
    TourAssignment Assignment,
    [property: JsonPropertyName("canonical_start")] CanonicalStart CanonicalStart,
    [property: JsonPropertyName("group_id")] string? GroupId = null);

/// <summary>
/// A dispatcher message and its thread. Unread follows the rule InboxNotifications counts by: the
/// message itself, or a reply the driver did not write, has no read time yet.
/// </summary>
internal sealed record DispatchMessage(int Id, string Body,
    [property: JsonPropertyName("read_at")] DateTimeOffset? ReadAt = null,
    DispatchReply[]? Replies = null)
{
    internal bool Unread => !ReadAt.HasValue || (Replies ?? []).Any(r => !r.FromDriver && !r.ReadAt.HasValue);
}

internal sealed record DispatchReply(int Id, string Body,
    [property: JsonPropertyName("from_driver")] bool FromDriver,
    [property: JsonPropertyName("read_at")] DateTimeOffset? ReadAt = null);

/// <summary>A personal order offer; the laptop shows its route and cargo.</summary>
internal sealed record DispatchOffer(int Id, string Game,
    [property: JsonPropertyName("source_city")] string SourceCity,
    [property: JsonPropertyName("source_company")] string SourceCompany,
    [property: JsonPropertyName("dest_city")] string DestCity,
    [property: JsonPropertyName("dest_company")] string DestCompany,
    string Cargo,
    [property: JsonPropertyName("quicksave_status")] string? QuickSaveStatus = null)
{
    internal FreightRoute Route => new(SourceCity, SourceCompany, DestCity, DestCompany, Cargo);
}

/// <summary>
/// Everything the program keeps between runs, stored as one JSON file in the data folder. The
/// history lists the newest entry first.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
internal sealed class LocalState
{
    private const int HistoryLimit = 200;
    private string folder = Folder;

    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALLAREL", "FahrerApp");

    private static string FileIn(string folder) => Path.Combine(folder, "state.json");

    internal static LocalState Load(string folder)
    {
        var path = FileIn(folder);
        var state = File.Exists(path)
            ? JsonSerializer.Deserialize<LocalState>(File.ReadAllText(path), JsonSerializerOptions.Web)!
            : new LocalState();
        state.folder = folder;
        return state;
    }

    internal void Save()
    {
        Directory.CreateDirectory(folder);
        var path = FileIn(folder);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, JsonSerializerOptions.Web));
        // The rename replaces the file in one step, so a crash leaves the old or the new state.
        File.Move(path + ".tmp", path, true);
    }

    [JsonInclude] internal DateTimeOffset PairedAt { get; set; }
    [JsonInclude] internal string Address { get; private set; } = "";

    /// <summary>The token encrypted for the current Windows user, base64.</summary>
    [JsonInclude] private string ProtectedToken { get; set; } = "";

    internal string Token() => ProtectedToken.Length == 0 ? "" : System.Text.Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// New fuel collections: a FuelJournal.Sync still running for the old pairing sees another
    /// FuelSaveTimes instance and stops writing.
    /// </summary>
    internal void Pair(string address, string token)
    {
        Address = address;
        ProtectedToken = Convert.ToBase64String(ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        PairedAt = DateTimeOffset.UtcNow;
        FuelSaveTimes = [];
        FuelObserved = [];
        PendingFuel = [];
    }

    [JsonInclude] internal Dictionary<string, long> Offsets { get; } = [];

    /// <summary>
    /// Lists a job event made since pairing as pending before it is uploaded; an event already in
    /// the history is left alone, so reading a line again changes nothing.
    /// </summary>
    internal bool ObservePlugin(JsonElement line)
    {
        var transfer = Transfer.FromPlugin(line);
        if (transfer == null || transfer.At < PairedAt || Transfers.Any(t => t.Id == transfer.Id)) return false;
        Remember(transfer);
        return true;
    }

    /// <summary>The dashboard's group id, else its canonical start, ties start and delivery of one tour together.</summary>
    internal void Confirm(Transfer transfer, TransferReceipt receipt) =>
        Remember(transfer with
        {
            Received = true,
            Assignment = receipt.Assignment,
            GroupId = receipt.GroupId ?? receipt.CanonicalStart?.Id,
        });

    [JsonInclude] internal List<Transfer> Transfers { get; } = [];

    /// <summary>
    /// Inserted by time rather than at the front, so merges arriving in any order keep the list
    /// newest first; beyond the limit the oldest entries go.
    /// </summary>
    internal void Remember(Transfer transfer)
    {
        Transfers.RemoveAll(t => t.Id == transfer.Id);
        var index = Transfers.FindIndex(t => t.At <= transfer.At);
        Transfers.Insert(index < 0 ? Transfers.Count : index, transfer);
        if (Transfers.Count > HistoryLimit) Transfers.RemoveRange(HistoryLimit, Transfers.Count - HistoryLimit);
    }

    /// <summary>
    /// The game's tour is in progress when its newest job event is a start whose group has neither
    /// a delivery nor a cancellation; a refuel then joins that group.
    /// </summary>
    internal Transfer PendingFuelEntry(Transfer entry)
    {
        var last = Transfers.FirstOrDefault(t => t.Game == entry.Game && t.Kind is "job_started" or "job_delivered");
        return last is { Kind: "job_started" } && !Transfers.Any(t => t.GroupKey == last.GroupKey &&
            (t.Kind == "job_delivered" || t.CancelledAt != null)) ? entry with { GroupId = last.GroupKey } : entry;
    }

    [JsonInclude] internal Dictionary<string, long> FuelSaveTimes { get; private set; } = [];
    [JsonInclude] internal Dictionary<string, FuelJournal.Observation> FuelObserved { get; private set; } = [];
    [JsonInclude] internal List<FuelJournal.Sample> PendingFuel { get; private set; } = [];
    [JsonInclude] internal Keys LaptopShortcut { get; set; }
    [JsonInclude] internal Keys MouseShortcut { get; set; }
    [JsonInclude] internal bool ExclusiveLaptopMouse { get; set; }
    [JsonInclude] internal string NotificationSound { get; set; } = "off";
    [JsonInclude] internal string AudioOutputId { get; set; } = "";
    [JsonInclude] internal string Ets2Home { get; set; } = "";
    [JsonInclude] internal string AtsHome { get; set; } = "";
    [JsonInclude] internal Dictionary<string, string> ReloadSlots { get; } = [];
    [JsonInclude] internal Dictionary<string, string> PendingPreparations { get; } = [];
    [JsonInclude] internal Dictionary<string, QuickSaveTicket> QuickSaveTickets { get; } = [];
    internal string QuickSaveDirectory => Path.Combine(folder, "quicksave");
}
