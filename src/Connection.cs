/*
 * Wraps an HttpClient bound to one checked dashboard address and driver token, and sends every
 * request with a QuickSave protocol header. Any reply without a success status becomes an
 * HttpRequestException that carries the server's error text. Inbox loading settles that header: it
 * asks with version "2" and falls back to "1" when the server names a company but reports no
 * QuickSave support, then keeps "1" for fifteen minutes before it tries "2" again. Later calls
 * reuse the version it settled on. QuickSave job fetches and injection reports compare the reply's
 * ids, game and status with the request before accepting it, while DispatchNames maps ids to
 * display names from a per-game catalog that is cached for the whole process.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace FahrerApp;

internal sealed class Connection : IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// Time before which LoadInbox skips the version "2" attempt while in fallback; its default
    /// lies in the past, so the first load always tries "2".
    /// </summary>
    private DateTimeOffset nextQuickSaveV2Probe;
    internal bool SupportsAtsQuickSave => quickSaveVersion == "2";
    /// <summary>
    /// Only LoadInbox changes this; Send uses it for every call that passes no explicit version.
    /// </summary>
    private string quickSaveVersion = "2";

    internal Connection(string address, string token)
    {
        if (!Uri.TryCreate(address.TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("Eine HTTPS-Adresse oder eine lokale HTTP-Adresse eingeben.");
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Fahrer-Token aus dem Dashboard eingeben.");
        // Redirects are not followed, so a 3xx reply reaches Check as a non-success status and
        // throws.
        client = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.Authorization = new("Bearer", token.Trim());
        // ToString(3) sends major.minor.build.
        client.DefaultRequestHeaders.Add("X-CALLAREL-App-Version", typeof(Connection).Assembly.GetName().Version!.ToString(3));
        client.DefaultRequestHeaders.Add("X-CALLAREL-Cargo-Market", "1");
        client.DefaultRequestHeaders.Add("X-CALLAREL-Cargo-Reload", "1");
        client.DefaultRequestHeaders.Add("X-CALLAREL-Dispatch-Cargo", "1");
        client.DefaultRequestHeaders.Add("X-CALLAREL-Owned-Dispatch-Cargo", "1");
        client.DefaultRequestHeaders.Add("X-CALLAREL-Dispatcher", "1");
        client.DefaultRequestHeaders.Add("X-CALLAREL-Fuel", "1");
    }

    internal Task<Inbox> GetInbox(CancellationToken ct) => LoadInbox(false, ct);
    internal async Task<Inbox> LoadInbox(bool withHistory, CancellationToken ct)
    {
        var path = withHistory ? "api/v1/device/dispatches?transfers=tours" : "api/v1/device/dispatches";
        async Task<Inbox> Load(string version)
        {
            // Each attempt sends the same path with an explicit header version and accepts only a
            // payload with V equal to 1 and a non-null Dispatches.
            using var res = await Send(HttpMethod.Get, path, null, ct, version);
            await Check(res, ct);
            var payload = await res.Content.ReadFromJsonAsync<Inbox>(ct);
            if (payload is not { V: 1, Dispatches: not null })
                throw new InvalidDataException("Unbekannte Serverantwort.");
            return payload;
        }
        // During fallback, before the next probe time, a single request with version "1" is
        // enough.
        if (!SupportsAtsQuickSave && DateTimeOffset.UtcNow < nextQuickSaveV2Probe)
            return await Load("1");
        var inbox = await Load("2");
        // A Company of 0 is taken as no verdict on support, so "2" is kept; otherwise the server's
        // QuickSaveSupported flag decides.
        if (inbox.Company == 0 || inbox.QuickSaveSupported) {
            quickSaveVersion = "2";
            return inbox;
        }
        // The inbox is fetched again under "1" so its content fits the legacy protocol; a fallback
        // at minute 0 sends later loads straight to "1" until minute 15.
        var legacy = await Load("1");
        quickSaveVersion = "1";
        nextQuickSaveV2Probe = DateTimeOffset.UtcNow.AddMinutes(15);
        return legacy;
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? content,
        CancellationToken ct, string? version = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        // An explicit version wins; otherwise the last settled one is sent.
        request.Headers.Add("X-CALLAREL-Quicksave", version ?? quickSaveVersion);
        return await client.SendAsync(request, ct);
    }

    /// <summary>
    /// Unlike Post, a success status is not enough: the body must deserialize with Received true,
    /// or this throws.
    /// </summary>
    internal async Task<TransferReceipt> PostForReceipt(string path, string json, CancellationToken ct)
    {
        using var body = new StringContent(json, Encoding.UTF8, "application/json");
        using var res = await Send(HttpMethod.Post, "api/v1/device/" + path, body, ct);
        await Check(res, ct);
        var receipt = await res.Content.ReadFromJsonAsync<TransferReceipt>(ct);
        if (receipt is not { Received: true })
            throw new InvalidDataException("Das Dashboard hat den Empfang noch nicht bestätigt.");
        return receipt;
    }

    internal async Task<Dispatch?> PendingQuickSave(int id, int company, int driver, QuickSaveGame game, CancellationToken ct)
    {
        using var res = await Send(HttpMethod.Get, $"api/driver/pending-job?dispatch_id={id}&game={game.Id}", null, ct);
        await Check(res, ct);
        using var document = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        const string malformed = "Das Dashboard hat den ausgewählten QuickSave-Auftrag nicht bestätigt.";
        // GetProperty throws if the root has no "job"; a JSON null job means nothing is pending.
        var job = document.RootElement.GetProperty("job");
        if (job.ValueKind == JsonValueKind.Null) return null;
        var dispatch = job.Deserialize<Dispatch>(JsonSerializerOptions.Web);
        // Accepts only a pending QuickSave dispatch with urgency 0 to 2 and 1 to 5 units whose
        // game and id match what was asked.
        var safeIntent = dispatch is { IsQuickSave: true, QuickSaveStatus: "pending", Urgency: >= 0 and <= 2,
            UnitCount: >= 1 and <= 5 }
            && !(QuickSaveGame.From(dispatch.Game) != game || dispatch.Id != id);
        // The raw job must also carry the same dispatch, company and driver ids; these are only
        // read once the first checks pass.
        var confirmedScope = safeIntent && job.GetProperty("dispatch_id").GetInt32() == id
            && job.GetProperty("company_id").GetInt32() == company
            && job.GetProperty("driver_id").GetInt32() == driver;
        // Every failed check, a null dispatch included, ends in the same exception.
        return dispatch is null || !confirmedScope ? throw new InvalidDataException(malformed) : dispatch;
    }

    internal Task Post(string path, string json, CancellationToken ct) => PostJson("api/v1/device/" + path, json, ct);
    internal async Task<string> ReportQuickSave(QuickSaveTicket ticket, CancellationToken ct)
    {
        // Sends the ticket's fields as snake_case JSON, with the game turned into its Id through
        // QuickSaveGame.For.
        var body = JsonSerializer.Serialize(new { dispatch_id = ticket.DispatchId, receipt_id = ticket.Key,
            game = QuickSaveGame.For(ticket.Game).Id, route = ticket.Route,
            urgency = ticket.Urgency, unit_count = ticket.UnitCount, game_cargo = ticket.GameCargo });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await Send(HttpMethod.Post, "api/driver/job-injected", content, ct);
        await Check(res, ct);
        using var document = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        // Given a default so it is definitely assigned; it is only read after the checks succeed,
        // which means TryGetProperty has filled it.
        JsonElement status = default;
        // The reply counts only if it echoes the ticket's dispatch id and reports "injected" or
        // "completed"; e.g. a reply for dispatch 7 when the ticket holds 8 throws.
        var malformed = document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("dispatch_id", out var id)
            || !id.TryGetInt32(out var confirmedId) || confirmedId != ticket.DispatchId
            || !document.RootElement.TryGetProperty("quicksave_status", out status)
            || status.GetString() is not ("injected" or "completed");
        if (malformed) throw new InvalidDataException("Die Dashboard-Antwort bestätigt diesen QuickSave-Auftrag noch nicht.");
        return status.GetString()!;
    }

    /// <summary>
    /// Uses the path as given under the base address, while Post prefixes "api/v1/device/"; the
    /// response body is not read.
    /// </summary>
    internal async Task PostJson(string path, string json, CancellationToken ct)
    {
        using var body = new StringContent(json, Encoding.UTF8, "application/json");
        using var res = await Send(HttpMethod.Post, path, body, ct);
        await Check(res, ct);
    }

    /// <summary>
    /// Builds "status · reason" and prefers the body's "error" text over ReasonPhrase; e.g. a 403
    /// with {"error":"denied"} becomes "403 · denied", while a body that is not JSON keeps the
    /// reason phrase.
    /// </summary>
    private static async Task Check(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        var reason = res.ReasonPhrase ?? "Fehler";
        try
        {
            using var document = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            if (document.RootElement.TryGetProperty("error", out var e)) reason = e.GetString() ?? reason;
        }
        catch (JsonException) { }
        throw new HttpRequestException($"{(int)res.StatusCode} · {reason}");
    }

    public void Dispose() => client.Dispose();
}

/// <summary>
/// Each lookup returns the id itself when its map has no entry; e.g. Route with source "a" mapped
/// to "A" and an unmapped destination "b" gives "A → b".
/// </summary>
internal sealed class DispatchNames
{
    internal string Route(FreightRoute r) =>
        cities.GetValueOrDefault(r.SourceCity, r.SourceCity) + " → " +
        cities.GetValueOrDefault(r.DestCity, r.DestCity);
    internal string Cargo(string id) => cargos.GetValueOrDefault(id, id);
    internal string Cargo(FreightRoute r) => Cargo(r.Cargo);
    internal string Depots(FreightRoute r) =>
        companies.GetValueOrDefault(r.SourceCompany, r.SourceCompany) + " → " +
        companies.GetValueOrDefault(r.DestCompany, r.DestCompany);

    private readonly Dictionary<string, string> cities = new();
    private readonly Dictionary<string, string> companies = new();
    private readonly Dictionary<string, string> cargos = new();

    /// <summary>
    /// Keyed case-insensitively by the game string passed to For, so "ATS" and "ats" share one
    /// instance.
    /// </summary>
    private static readonly Dictionary<string, DispatchNames> catalogs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One instance per game, filled once from names/&lt;game&gt;.json beside the exe (cities,
    /// companies and cargos, each id → display name). An unknown game or a missing file leaves
    /// all maps empty, so every id shows as it is.
    /// </summary>
    internal static DispatchNames For(string game)
    {
        if (catalogs.TryGetValue(game, out var names)) return names;
        names = new DispatchNames();
        // A game that QuickSaveGame.From does not resolve looks for "unknown.json".
        var file = Path.Combine(AppContext.BaseDirectory, "names", (QuickSaveGame.From(game)?.Id ?? "unknown") + ".json");
        if (File.Exists(file))
        {
            var maps = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))!;
            // Only the three known top-level sections are copied; other keys in the file are
            // ignored.
            foreach (var (map, target) in new[] { ("cities", names.cities), ("companies", names.companies), ("cargos", names.cargos) })
                foreach (var pair in maps.GetValueOrDefault(map) ?? []) target[pair.Key] = pair.Value;
        }
        // The instance is cached even when empty, so the file is not checked again while the
        // process runs.
        return catalogs[game] = names;
    }
}
