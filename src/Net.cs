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

// SKELETON: replaced by the LocalState helper.
internal sealed class LocalState
{
    internal static string Folder => throw new NotImplementedException();
    internal static LocalState Load(string folder) => new();
    internal void Save() { }
    internal DateTimeOffset PairedAt { get; set; }
    internal string Address { get; private set; } = "";
    internal string Token() => "";
    internal void Pair(string address, string token) { }
    internal Dictionary<string, long> Offsets { get; } = [];
    internal bool ObservePlugin(JsonElement line) => false;
    internal void Confirm(Transfer transfer, TransferReceipt receipt) { }
    internal List<Transfer> Transfers { get; } = [];
    internal void Remember(Transfer transfer) { }
    internal Transfer PendingFuelEntry(Transfer entry) => entry;
    internal Dictionary<string, long> FuelSaveTimes { get; private set; } = [];
    internal Dictionary<string, FuelJournal.Observation> FuelObserved { get; private set; } = [];
    internal List<FuelJournal.Sample> PendingFuel { get; private set; } = [];
    internal Keys LaptopShortcut { get; set; }
    internal Keys MouseShortcut { get; set; }
    internal bool ExclusiveLaptopMouse { get; set; }
    internal string NotificationSound { get; set; } = "off";
    internal string AudioOutputId { get; set; } = "";
    internal string Ets2Home { get; set; } = "";
    internal string AtsHome { get; set; } = "";
    internal Dictionary<string, string> ReloadSlots { get; } = [];
    internal Dictionary<string, string> PendingPreparations { get; } = [];
    internal Dictionary<string, QuickSaveTicket> QuickSaveTickets { get; } = [];
    internal string QuickSaveDirectory => "";
}
