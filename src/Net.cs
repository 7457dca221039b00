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
