/*
 * Turns a plugin job JSON object into a JobSignature. It returns null unless job_market is one of
 * five accepted strings, the due time is a uint, and the offered income is a non-negative int64.
 */
using System.Text.Json;

namespace FahrerApp;

/// Normierte Plugin-Auftragsdiagnose.
internal sealed record JobSignature(
    string Market,
    uint Deadline,
    long OfferedIncome)
{
    internal static JobSignature? FromPlugin(JsonElement data)
    {
        if(!data.TryGetProperty("job_market",out JsonElement market)||market.ValueKind!=JsonValueKind.String
            ||market.GetString() is not ("cargo_market" or "freight_market" or "quick_job" or "external_contracts" or "external_market"))
            return null;
        // Zero and uint.MaxValue are rejected like a non-number, so a due time of 0 also yields
        // null.
        if(!data.TryGetProperty("delivery_due_game_time",out JsonElement due)||due.ValueKind!=JsonValueKind.Number
            ||!due.TryGetUInt32(out uint deadline)||deadline==0||deadline==uint.MaxValue)
            return null;
        if(!data.TryGetProperty("offered_income",out JsonElement income)||income.ValueKind!=JsonValueKind.Number
            ||!income.TryGetInt64(out long offered)||offered<0)
            return null;
        return new JobSignature(market.GetString()!,deadline,offered);
    }
}
