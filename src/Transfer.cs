/*
 * Models one freight job event as an immutable record and builds it from a plugin's JSON event
 * blob. FromPlugin keeps only job_started and job_delivered events, reads the shared fields, and
 * fills delivery-only and start-only values by event type, handing route and signature parsing to
 * FreightRoute and JobSignature. Litres, Paid, Assignment, GroupId and CancelledAt stay null on a
 * transfer built this way; their init accessors let a with-expression set them later.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FahrerApp;

internal sealed record Transfer
{
    /// <summary>
    /// Parameter names match the property names, so this constructor and Deconstruct behave like a
    /// positional record; only Id through Received have no default.
    /// </summary>
    public Transfer(string Id, string Kind, string Game, DateTimeOffset At, bool Received,
        FreightRoute? Route = null, uint? Litres = null, uint? Paid = null, double? DistanceKm = null,
        long? Income = null, TourAssignment? Assignment = null, JobSignature? Signature = null,
        string? GroupId = null, string? Segment = null, DateTimeOffset? CancelledAt = null)
    {
        this.Id = Id;
        this.Kind = Kind;
        this.Game = Game;
        this.At = At;
        this.Received = Received;
        this.Route = Route;
        this.Litres = Litres;
        this.Paid = Paid;
        this.DistanceKm = DistanceKm;
        this.Income = Income;
        this.Assignment = Assignment;
        this.Signature = Signature;
        this.GroupId = GroupId;
        this.Segment = Segment;
        this.CancelledAt = CancelledAt;
    }

    public string Id { get; init; }
    public string Kind { get; init; }
    public string Game { get; init; }
    public DateTimeOffset At { get; init; }
    public bool Received { get; init; }

    public FreightRoute? Route { get; init; }

    public uint? Litres { get; init; }

    public uint? Paid { get; init; }

    /// <summary>Distance as the plugin reported it on a delivery event,
    /// in km.</summary>
    [JsonPropertyName("distance_km")]
    public double? DistanceKm { get; init; }

    /// <summary>Income the plugin reports on a delivery event.</summary>
    public long? Income { get; init; }

    public TourAssignment? Assignment { get; init; }

    /// <summary>The plugin's fingerprint for a started job.</summary>
    public JobSignature? Signature { get; init; }

    [JsonPropertyName("group_id")]
    public string? GroupId { get; init; }

    /// <summary>Session and tour id of the event, joined by a slash;
    /// null when the event carries either not.</summary>
    public string? Segment { get; init; }

    [JsonPropertyName("cancelled_at")]
    public DateTimeOffset? CancelledAt { get; init; }

    /// <summary>The group id, or the transfer's own id when it has
    /// none.</summary>
    internal string GroupKey => GroupId ?? Id;

    /// <summary>
    /// Yields all fifteen values in constructor order, so a tuple pattern such as var (id, kind,
    /// ...) = transfer lines up with the constructor's arguments.
    /// </summary>
    public void Deconstruct(out string Id, out string Kind, out string Game, out DateTimeOffset At,
        out bool Received, out FreightRoute? Route, out uint? Litres, out uint? Paid,
        out double? DistanceKm, out long? Income, out TourAssignment? Assignment,
        out JobSignature? Signature, out string? GroupId, out string? Segment,
        out DateTimeOffset? CancelledAt)
    {
        Id = this.Id;
        Kind = this.Kind;
        Game = this.Game;
        At = this.At;
        Received = this.Received;
        Route = this.Route;
        Litres = this.Litres;
        Paid = this.Paid;
        DistanceKm = this.DistanceKm;
        Income = this.Income;
        Assignment = this.Assignment;
        Signature = this.Signature;
        GroupId = this.GroupId;
        Segment = this.Segment;
        CancelledAt = this.CancelledAt;
    }

    /// <summary>Builds a transfer from a plugin event blob. Other event
    /// types, test events and events without a valid id give null; a
    /// route missing any of its fields is left out.</summary>
    internal static Transfer? FromPlugin(JsonElement data)
    {
        // GetProperty and GetString throw when type is missing or not a string, so a malformed
        // blob raises an exception instead of returning null.
        string type = data.GetProperty("type").GetString()!;
        if (type != "job_started" && type != "job_delivered")
        {
            return null;
        }

        // Test events are skipped.
        if (data.TryGetProperty("test", out JsonElement test) && test.ValueKind == JsonValueKind.True)
        {
            return null;
        }

        // A JSON null event_id gives a null string, which TryParse rejects, so that event is
        // dropped; a missing event_id still throws.
        if (!Guid.TryParse(data.GetProperty("event_id").GetString(), out Guid _))
        {
            return null;
        }

        FreightRoute? route = FreightRoute.FromPlugin(data);

        double? distance = null;
        // Delivery distance must be a finite, non-negative JSON number: 0 is kept, while -3 or a
        // string "12" leaves it null.
        if (type == "job_delivered" && data.TryGetProperty("distance_km", out JsonElement distanceProp)
            && distanceProp.ValueKind == JsonValueKind.Number && distanceProp.TryGetDouble(out double raw)
            && double.IsFinite(raw) && raw >= 0)
        {
            distance = raw;
        }

        long? income = null;
        // TryGetInt64 fails for fractions or values outside the long range, so an income of 12.5
        // gives null rather than a rounded value.
        if (type == "job_delivered" && data.TryGetProperty("income", out JsonElement incomeProp)
            && incomeProp.ValueKind == JsonValueKind.Number && incomeProp.TryGetInt64(out long cents))
        {
            income = cents;
        }

        // Both ids must be JSON strings: session "s1" and tour "7" give "s1/7", and a numeric tour
        // id gives null.
        string? segment = data.TryGetProperty("session_id", out JsonElement s)
            && s.ValueKind == JsonValueKind.String && data.TryGetProperty("tour_id", out JsonElement t)
            && t.ValueKind == JsonValueKind.String ? $"{s.GetString()}/{t.GetString()}" : null;

        // Received always starts false here, Signature is set only for job_started, and game and
        // at use throwing accessors, so a non-ISO 8601 at raises an exception.
        return new Transfer(
            Id: $"event:{Guid.Parse(data.GetProperty("event_id").GetString()!)}",
            Kind: type,
            Game: data.GetProperty("game").GetString()!,
            At: data.GetProperty("at").GetDateTimeOffset(),
            Received: false,
            Route: route,
            DistanceKm: distance,
            Income: income,
            Signature: type == "job_started" ? JobSignature.FromPlugin(data) : null,
            Segment: segment);
    }
}
