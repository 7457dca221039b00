namespace FahrerApp;

/// Ein frisches Spielsignal mit Route und Pausenstatus.
internal sealed record GameSignal(
    string Game,
    DateTimeOffset At,
    FreightRoute Route,
    bool Paused);
