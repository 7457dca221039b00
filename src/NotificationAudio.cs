/*
 * Plays notification sounds listed in a JSON catalog next to the assembly on a chosen or default
 * output device. Play tears down any previous playback before starting, and one WASAPI output,
 * reader and endpoint are kept until playback stops or Dispose runs.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.CoreAudioApi;
namespace FahrerApp;

internal sealed record AudioChoice(string Id, string Label)
{
    public override string ToString() => Label;
}

internal sealed class NotificationAudio : IDisposable
{
    private WasapiOut? output;
    private MMDevice? endpoint;
    private MediaFoundationReader? reader;
    private static string Folder => Path.Combine(Path.GetDirectoryName(typeof(NotificationAudio).Assembly.Location)!, "sounds");
    internal static AudioChoice[] Sounds()
    {
        // The catalog maps sound id to label; "off" is always first.
        var all = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Folder, "catalog.json")))!;
        var choices = new List<AudioChoice> { new("off", "Ausgeschaltet") };
        choices.AddRange(System.Linq.Enumerable.Select(all, pair => new AudioChoice(pair.Key, pair.Value)));
        return choices.ToArray();
    }
    internal static IEnumerable<AudioChoice> Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // Each device is disposed after yielding, since the choice keeps only its id and name.
            using (device) yield return new(device.ID, device.FriendlyName);
        }
    }
    internal void Play(string sound, string deviceId)
    {
        Dispose();
        if (sound == "off") return;
        // Only catalog ids become file names; the catalog is reread on every call.
        if (System.Linq.Enumerable.All(Sounds(), item => item.Id != sound)) throw new InvalidDataException("Unbekannter Benachrichtigungston.");
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // An empty id selects the default multimedia output.
            endpoint = deviceId.Length == 0
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(deviceId);
            if (endpoint.State != DeviceState.Active) throw new InvalidOperationException("Das gewählte Ausgabegerät ist nicht verfügbar.");
            reader = new MediaFoundationReader(Path.Combine(Folder, sound + ".mp3"));
            output = new WasapiOut(endpoint, AudioClientShareMode.Shared, true, 100);
            output.Init(reader);
            output.PlaybackStopped += Finished;
            output.Play();
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Ignores stop events from an output that has already been replaced.
    /// </summary>
    private void Finished(object? sender, StoppedEventArgs args) { if (sender == output) Dispose(); }
    public void Dispose()
    {
        if (output is not null)
        {
            output.PlaybackStopped -= Finished;
            output.Dispose();
            output = null;
        }
        reader?.Dispose();
        reader = null;
        endpoint?.Dispose();
        endpoint = null;
    }
}
