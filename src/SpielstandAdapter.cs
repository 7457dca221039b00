/*
 * Runs Python helper scripts placed beside the application and checks their answers. PythonHelper
 * picks the interpreter and adds fixed isolated, UTF-8 arguments. WriteAsync adds the route,
 * market and session options, runs prepare_slot.py to completion and reads its stdout as a
 * PreparedSlot. The result is returned only if it repeats the requested game, route, market and
 * game cargo and names a slot. Cargo market requests must also report a market reload with a
 * non-empty reload id and offer matches.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace FahrerApp;

/// Gemeinsamer Startvertrag zwischen C#-Oberfläche und Python-Adapter.
internal static class SpielstandAdapter
{
    internal static ProcessStartInfo PythonHelper(string script)
    {
        // CALLAREL_PYTHON wins. Otherwise the loop walks from the application folder up through
        // each parent looking for .venv\Scripts\python.exe, stops at the first hit, and falls back
        // to python on the PATH.
        string? python = Environment.GetEnvironmentVariable("CALLAREL_PYTHON");
        for (var directory=new DirectoryInfo(AppContext.BaseDirectory);python==null&&directory!=null;directory=directory.Parent)
        {
            string candidate = Path.Combine(directory.FullName,".venv","Scripts","python.exe");
            if (File.Exists(candidate))python=candidate;
        }
        var info=new ProcessStartInfo(python ?? "python"){
            UseShellExecute=false,
            CreateNoWindow=true,
            RedirectStandardOutput=true,
            RedirectStandardError=true,
            StandardOutputEncoding=System.Text.Encoding.UTF8,
            StandardErrorEncoding=System.Text.Encoding.UTF8
        };
        // -I runs Python isolated from user site packages and PYTHON* variables, and -X utf8 turns
        // on UTF-8 mode to match the stream decoding set above. The script path is resolved
        // against the application folder.
        foreach(string argument in new[] { "-I", "-X", "utf8", Path.Combine(AppContext.BaseDirectory, script) }) info.ArgumentList.Add(argument);
        return info;
    }
    /// Bereitet den Speicherplatz für die gewählte Route vor.
    internal static async Task<PreparedSlot> WriteAsync(
        string game,FreightRoute route,string? saveFile,string key,string market="freight",int? dispatchId=null,
        long? processStart=null,string? gameCargo = null)
    {
        var info=PythonHelper("prepare_slot.py");
        foreach(string argument in new[]{"--game",game.ToUpperInvariant(),"--market",market,"--key",key,"--source-city",route.SourceCity,"--source-company",route.SourceCompany,"--dest-city",route.DestCity,"--dest-company",route.DestCompany,"--cargo",route.Cargo})info.ArgumentList.Add(argument); if(gameCargo!=null){ info.ArgumentList.Add("--game-cargo"); info.ArgumentList.Add(gameCargo); }
        // A save file takes precedence. Without one, the process start time plus the game's
        // documents folder identify the running session. With neither, the call fails before
        // Python starts.
        if(saveFile!=null){info.ArgumentList.Add("--save");info.ArgumentList.Add(saveFile);}
        else if(processStart.HasValue){info.ArgumentList.Add("--active-home");info.ArgumentList.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), game.Equals("ATS",StringComparison.OrdinalIgnoreCase)?"American Truck Simulator":"Euro Truck Simulator 2"));info.ArgumentList.Add("--process-start");info.ArgumentList.Add(processStart.Value.ToString(CultureInfo.InvariantCulture));}
        else throw new InvalidOperationException("Die aktive Spielsitzung fehlt.");
        if(dispatchId.HasValue){info.ArgumentList.Add("--dispatch-id");info.ArgumentList.Add(dispatchId.Value.ToString(CultureInfo.InvariantCulture));}
        string? decoder=Environment.GetEnvironmentVariable("CALLAREL_DECODER");
        if(!string.IsNullOrWhiteSpace(decoder)){info.ArgumentList.Add("--decoder");info.ArgumentList.Add(decoder);}
        using Process process=Process.Start(info)??throw new InvalidOperationException("Python konnte nicht gestartet werden.");
        // Both pipes are drained concurrently before waiting for exit, so a helper that fills one
        // pipe can't block while the other is still unread.
        Task<string> output=process.StandardOutput.ReadToEndAsync();
        Task<string> error=process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().ConfigureAwait(false);
        string errorText=(await error.ConfigureAwait(false)).Trim();
        string json=await output.ConfigureAwait(false);
        if(process.ExitCode!=0)throw new InvalidOperationException(errorText.Length>0?errorText:"Spielstandvorbereitung fehlgeschlagen.");
        var prepared=JsonSerializer.Deserialize<PreparedSlot>(json)!;
        if(prepared==null||!string.Equals(prepared.Game,game,StringComparison.OrdinalIgnoreCase)||prepared.Route!=route||prepared.Market!=market||prepared.GameCargo!=gameCargo||string.IsNullOrWhiteSpace(prepared.Name))
            throw new InvalidDataException("Der Adapter hat die gewählte Route nicht bestätigt. Spielstand prüfen.");
        // These extra checks apply only when market is "cargo"; other markets pass with the
        // general confirmation above.
        if(market=="cargo"&&(prepared.PreparationKind!="market_reload"||prepared.ReloadId==null||prepared.ReloadId==Guid.Empty||prepared.SelectedOfferMatches==null))throw new InvalidDataException("Der Adapter hat keinen Speicherplatz für den lokalen Frachtmarkt bestätigt.");
        return prepared;
    }
}
