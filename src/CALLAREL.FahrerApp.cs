/*
 * Records carry freight routes, prepared slots and dispatches, with snake_case JSON names for
 * serialization. FreightRoute.FromPlugin turns a plugin line into a route only when all five
 * fields are filled. A Dispatch stores the route fields flat, rebuilds them into FreightRoute
 * values on demand, and derives from its market, game and flags whether it counts as a quick save
 * and whether it can be prepared.
 */
using System.Text.Json;

namespace FahrerApp;

/// <summary>
/// Snake_case names, because plugin lines, dispatches and the adapter's reply all carry the route
/// in that form.
/// </summary>
internal sealed record FreightRoute(
    [property: System.Text.Json.Serialization.JsonPropertyName("source_city")] string SourceCity,
    [property: System.Text.Json.Serialization.JsonPropertyName("source_company")] string SourceCompany,
    [property: System.Text.Json.Serialization.JsonPropertyName("dest_city")] string DestCity,
    [property: System.Text.Json.Serialization.JsonPropertyName("dest_company")] string DestCompany,
    [property: System.Text.Json.Serialization.JsonPropertyName("cargo")] string Cargo)
{
    /// <summary>The route at the top level of a plugin line (event or heartbeat), or null.</summary>
    internal static FreightRoute? FromPlugin(JsonElement data)
    {
        // A route field missing from the line is left unset here; the check below discards the
        // whole route if any of the five is null or empty.
        FreightRoute? route = JsonSerializer.Deserialize<FreightRoute>(data);
        if (route is null || route.SourceCity is not { Length: > 0 }
            || route.DestCity is not { Length: > 0 } || route.SourceCompany is not { Length: > 0 }
            || route.DestCompany is not { Length: > 0 } || route.Cargo is not { Length: > 0 })
        {
            route = null;
        }
        else if (route.Cargo.StartsWith("cargo.", StringComparison.Ordinal))
        {
            // An unresolved cargo name reads as "cargo.<raw id>"; only
            // the raw id is kept.
            route = route with { Cargo = route.Cargo[6..] };
        }
        return route;
    }
}

/// <summary>
/// Each positional parameter is redeclared as an init property so that it can carry its own
/// snake_case JSON name. Market defaults to "freight", and the offer flags default to false.
/// </summary>
internal sealed record PreparedSlot(
    string Game,
    string Name,
    FreightRoute Route,
    string Note,
    string Market = "freight",
    string? PreparationKind = null,
    Guid? ReloadId = null,
    bool? SelectedOfferMatches = null,
    bool OfferRestored = false,
    bool OfferAvailable = false,
    string? GameCargo = null)
{
    [System.Text.Json.Serialization.JsonPropertyName("game")] public string Game { get; init; } = Game;
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; init; } = Name;
    [System.Text.Json.Serialization.JsonPropertyName("route")] public FreightRoute Route { get; init; } = Route;
    [System.Text.Json.Serialization.JsonPropertyName("note")] public string Note { get; init; } = Note;
    [System.Text.Json.Serialization.JsonPropertyName("market")] public string Market { get; init; } = Market;
    [System.Text.Json.Serialization.JsonPropertyName("preparation_kind")] public string? PreparationKind { get; init; } = PreparationKind;
    [System.Text.Json.Serialization.JsonPropertyName("reload_id")] public Guid? ReloadId { get; init; } = ReloadId;
    [System.Text.Json.Serialization.JsonPropertyName("selected_offer_matches")] public bool? SelectedOfferMatches { get; init; } = SelectedOfferMatches;
    [System.Text.Json.Serialization.JsonPropertyName("offer_restored")] public bool OfferRestored { get; init; } = OfferRestored;
    [System.Text.Json.Serialization.JsonPropertyName("offer_available")] public bool OfferAvailable { get; init; } = OfferAvailable;
    [System.Text.Json.Serialization.JsonPropertyName("game_cargo")] public string? GameCargo { get; init; } = GameCargo;
}

/// <summary>
/// Id, Game, Cargo, Watching and Urgency have no JsonPropertyName, so their JSON names follow
/// whatever serializer options are in use.
/// </summary>
internal sealed record Dispatch(
    int Id, string Game,
    [property: System.Text.Json.Serialization.JsonPropertyName("source_city")] string SourceCity,
    [property: System.Text.Json.Serialization.JsonPropertyName("source_company")] string SourceCompany,
    [property: System.Text.Json.Serialization.JsonPropertyName("dest_city")] string DestCity,
    [property: System.Text.Json.Serialization.JsonPropertyName("dest_company")] string DestCompany,
    string Cargo, int Watching,
    [property: System.Text.Json.Serialization.JsonPropertyName("prepared_at")] string PreparedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("preparation_supported")] bool? PreparationSupported,
    [property: System.Text.Json.Serialization.JsonPropertyName("market")] string Market = "freight",
    [property: System.Text.Json.Serialization.JsonPropertyName("preparation_kind")] string? PreparationKind = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("offer_restored")] bool OfferRestored = false,
    [property: System.Text.Json.Serialization.JsonPropertyName("quicksave_status")] string? QuickSaveStatus = null,
    int? Urgency = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("unit_count")] int? UnitCount = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("game_cargo")] string? GameCargo = null)
{
    /// <summary>
    /// A new route is built on each access from the flat fields, using the dispatch's own Cargo.
    /// </summary>
    internal FreightRoute Route => new(SourceCity, SourceCompany, DestCity, DestCompany, Cargo);
    /// <summary>
    /// This uses GameCargo when it is set and falls back to Cargo otherwise, so the two routes
    /// differ only in cargo.
    /// </summary>
    internal FreightRoute GameRoute => Route with { Cargo = GameCargo ?? Cargo };
    /// <summary>
    /// All three conditions must hold: a status is present, the market is "cargo", and
    /// QuickSaveGame.From returns a value for this game.
    /// </summary>
    internal bool IsQuickSave => QuickSaveStatus is not null && Market == "cargo" && QuickSaveGame.From(Game) is not null;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, there are two alternatives. A cargo dispatch
    /// qualifies only as a supported market_reload for ets2 or ats. For a freight dispatch, ats
    /// needs the flag to be true. ets2 uses the flag when it is set; when it is null, only the one
    /// listed route qualifies, e.g. dusseldorf to duisburg with beverages gives true. Any other
    /// game gives false.
    /// </summary>
    internal bool CanPrepare => Market == "cargo" && PreparationKind == "market_reload" && PreparationSupported == true &&
        Game.ToLowerInvariant() is "ets2" or "ats" ||
        Market == "freight" && Game.ToLowerInvariant() switch
        {
            "ats" => PreparationSupported == true,
            "ets2" => PreparationSupported is { } supported
                ? supported
                : Route == new FreightRoute("dusseldorf", "eurogoodies", "duisburg", "kaarfor", "beverages"),
            _ => false
        };
    /// <summary>
    /// The cargo label is taken from GameRoute and the route label from Route, both looked up
    /// through DispatchNames for this game.
    /// </summary>
    public override string ToString() => $"#{Id}  ·  {Game.ToUpperInvariant()}  ·  {DispatchNames.For(Game).Cargo(GameRoute)}  ·  {DispatchNames.For(Game).Route(Route)}";
}
