/*
 * Reads the plugin's output folder: append-only .ndjson event files, taken in order of last write
 * time, and *.heartbeat.json snapshots. Send posts heartbeats and new event lines to the API and
 * advances the per-file byte offsets in LocalState, persisting after every line. ObservePending
 * lets LocalState see lines past those offsets without moving them, using its own in-memory marks.
 * ReadSignal picks the freshest heartbeat.
 */
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FahrerApp;

/// Liest nur vollständige Pluginzeilen.
internal sealed class TelemetryReader
{
    private string folder; private LocalState state;
    /// <summary>
    /// Last event_id posted for each heartbeat path. It is kept only in memory, so an unchanged
    /// heartbeat is posted once per reader instance.
    /// </summary>
    private readonly Dictionary<string,string> lastPulse;
    /// <summary>
    /// How far ObservePending has read in each event file. These marks are valid only for the
    /// PairedAt stored in inspectedPair.
    /// </summary>
    private readonly Dictionary<string,long> inspected;
    private DateTimeOffset inspectedPair;
    public TelemetryReader(string folder,LocalState state){this.folder=folder;this.state=state;lastPulse=new();inspected=new();}
    private IEnumerable<string> EventFiles()=>Directory.EnumerateFiles(folder,"*.ndjson").OrderBy(File.GetLastWriteTimeUtc);
    private static async Task<List<(long End,string Line)>> ReadBatch(string path,long offset,CancellationToken ct)
    {
        using FileStream stream=OpenShared(path);
        // An offset beyond the current length is treated as a shortened or replaced file, so
        // reading restarts at byte 0.
        if(offset>stream.Length)offset=0;
        stream.Position=offset;const int Max=131072;
        byte[] bytes=new byte[Math.Min(Max,stream.Length-offset)];
        int count=await stream.ReadAtLeastAsync(bytes,bytes.Length,false,ct);
        List<(long End,string Line)> lines=new();int start=0;
        // Only newline-terminated lines are returned, each paired with the offset just past its
        // newline, and a trailing partial line waits for a later call. For example, offset 100 and
        // bytes a\nb give one line "a" ending at 102.
        for(int i=0;i<count;i++)if(bytes[i]==10){lines.Add((offset+i+1,System.Text.Encoding.UTF8.GetString(bytes,start,i-start).TrimEnd('\r')));start=i+1;}
        // A full 128 KiB read with no newline could never complete a line, so it throws instead of
        // stalling on that offset on every call.
        if(start==0&&count==Max)throw new InvalidDataException("Zu lange Pluginmeldung in "+Path.GetFileName(path)+".");
        return lines;
    }

    internal async Task ObservePending(Action persist,CancellationToken ct)
    {
        if(!Directory.Exists(folder))return;
        // Eine neue Pairing-Zeit startet einen frischen Prüfzyklus.
        if(inspectedPair!=state.PairedAt){inspected.Clear();inspectedPair=state.PairedAt;}
        bool changed=false;
        foreach(string file in EventFiles())
        {
            // Starting at the later of the sent offset and the inspected mark means each line is
            // observed once per pairing, whether or not it has been sent yet.
            string name=Path.GetFileName(file);long offset=Math.Max(state.Offsets.GetValueOrDefault(name),inspected.GetValueOrDefault(name));
            foreach(var (end,line) in await ReadBatch(file,offset,ct))
            {
                try{using JsonDocument doc=JsonDocument.Parse(line);changed|=state.ObservePlugin(doc.RootElement);}
                catch(Exception ex) when(Malformed(ex)){}
                inspected[name]=end;
            }
        }
        if(changed)persist();
    }

    internal async Task Send(Connection api,Action persist,CancellationToken ct,bool test=false)
    {
        Directory.CreateDirectory(folder);
        foreach(string path in Directory.EnumerateFiles(folder,"*.heartbeat.json"))
        {
            string body;try{using FileStream input=OpenShared(path);if(input.Length>65536)continue;using StreamReader reader=new(input,System.Text.Encoding.UTF8);body=await reader.ReadToEndAsync(ct);}
            catch(FileNotFoundException){continue;}
            using JsonDocument? doc=ParsePlugin(body);if(doc==null)continue;var data=doc.RootElement;DateTimeOffset at=data.GetProperty("at").GetDateTimeOffset();
            // Pulse vor dem Pairing oder älter als eine Minute werden übersprungen, ebenso eine halb geschriebene Datei.
            if(at<state.PairedAt||at<DateTimeOffset.UtcNow.AddSeconds(-60))continue;string id=data.GetProperty("event_id").GetString()!;
            if(lastPulse.GetValueOrDefault(path)==id)continue;
            await api.Post("events",Tagged(body,test),ct);lastPulse[path]=id;
        }
        int sent=0;
        foreach(string file in EventFiles())
        {
            string name=Path.GetFileName(file);
            foreach(var (end,line) in await ReadBatch(file,state.Offsets.GetValueOrDefault(name),ct))
            {
                using JsonDocument? doc=ParsePlugin(line);
                // ParsePlugin has already checked "at", so at is null only for a malformed line,
                // and a null at fails the comparison below.
                var data=doc?.RootElement;DateTimeOffset? at=data?.GetProperty("at").GetDateTimeOffset();
                // Lines from before pairing and malformed lines are not sent, but their offset still
                // advances, so they can't hold back the lines after them.
                if(at>=state.PairedAt)
                {
                    // If posting throws, this line's offset is not saved, so the line is retried
                    // on the next call.
                    var receipt=await api.PostForReceipt("events",Tagged(line,test),ct);
                    if(!test)
                    {
                        Transfer? transfer=Transfer.FromPlugin(doc!.RootElement);
                        if(transfer!=null)state.Confirm(transfer,receipt);
                    }
                    sent++;
                }
                state.Offsets[name]=end;persist();
                // At most 80 lines are posted per call. The return comes after the offset is
                // saved, so the next call resumes at the following line.
                if(sent>=80)return;
            }
        }
    }

    /// <summary>
    /// The freshest heartbeat of the last minute, or null; a file caught half-written counts as
    /// none until the plugin's next write.
    /// </summary>
    internal GameSignal? ReadSignal()
    {
        if(!Directory.Exists(folder))return null;
        GameSignal? freshest=null;
        foreach(string path in Directory.EnumerateFiles(folder,"*.heartbeat.json"))
        {
            try
            {
                using FileStream input=OpenShared(path);using JsonDocument doc=JsonDocument.Parse(input);var data=doc.RootElement;
                DateTimeOffset at=data.GetProperty("at").GetDateTimeOffset();
                // Heartbeats older than 60 seconds are ignored. When two times are equal, the
                // heartbeat enumerated first is kept.
                if(at<DateTimeOffset.UtcNow.AddSeconds(-60)||freshest!=null&&freshest.At>=at)continue;
                freshest=new(data.GetProperty("game").GetString()!,at,FreightRoute.FromPlugin(data)!,
                    data.TryGetProperty("paused",out JsonElement paused)&&paused.ValueKind==JsonValueKind.True);
            }
            catch(FileNotFoundException){}
            catch(Exception ex) when(Malformed(ex)){}
        }
        return freshest;
    }

    /// <summary>
    /// The plugin's JSON with a valid "at", or null when it is malformed or caught half-written.
    /// </summary>
    private static JsonDocument? ParsePlugin(string json)
    {
        JsonDocument? doc=null;
        // Reading "at" here makes a line without a parsable at count as malformed, and a rejected
        // document is disposed.
        try{doc=JsonDocument.Parse(json);doc.RootElement.GetProperty("at").GetDateTimeOffset();return doc;}
        catch(Exception ex) when(Malformed(ex)){doc?.Dispose();return null;}
    }

    /// <summary>What reading a plugin line or heartbeat throws when it is malformed or half-written.</summary>
    private static bool Malformed(Exception ex)=>ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException;

    /// <summary>
    /// ReadWrite and Delete sharing lets the plugin keep writing, replacing or deleting the file
    /// while it is being read.
    /// </summary>
    private static FileStream OpenShared(string path)=>new(path,FileMode.Open,FileAccess.Read,
        FileShare.ReadWrite|FileShare.Delete);
    private static string Tagged(string json,bool test)
    {
        // Non-test payloads go out as the original text; test payloads are reserialized with
        // "test" set to true.
        if(!test)return json;
        var root=System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject();
        root["test"]=true;
        return root.ToJsonString();
    }
}
