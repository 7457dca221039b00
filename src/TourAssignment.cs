namespace FahrerApp;

/// Plugin-Zusage mit optionaler Dispatch-Nummer.
internal sealed record TourAssignment([property: System.Text.Json.Serialization.JsonPropertyName("dispatch_id")] int? DispatchId);
