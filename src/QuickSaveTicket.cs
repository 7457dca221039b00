/*
 * Immutable records for a quick save job ticket and for a catalog of depots and cargos. Game
 * defaults to "ets2", an id QuickSaveGame.For accepts.
 */
namespace FahrerApp;

internal sealed record QuickSaveTicket(
    System.Guid Key,
    int DispatchId,
    string Home,
    int ProcessId,
    long ProcessStart,
    long SinceNs,
    bool Armed,
    FreightRoute? Route = null,
    int? Urgency = null,
    int? UnitCount = null,
    string Game = "ets2",
    string? GameCargo = null);

internal sealed record Depot(string City, string Company);

internal sealed record QuickSaveCatalog(Depot[] Depots, string[] Cargos);
