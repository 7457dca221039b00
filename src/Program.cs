/*
 * Entry point that picks a mode from the arguments: a spool send test, camera binding setup, or
 * the normal driver window. The window runs only once per user session, guarded by a named local
 * mutex plus a second lock check. Exit code 1 signals an error, and the spool test returns 2 for a
 * non-loopback URL.
 */
namespace FahrerApp;

internal static class Program
{
    [System.STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Both special modes need exactly two arguments, and anything else falls through to the
        // window.
        if (args is { Length: 2 } && args[0] == "--sync-test")
            return TestSpool(args[1]);
        if (args is { Length: 2 } && args[0] == "--setup-camera")
            try { CameraBindings.Install(args[1]); return 0; }
            catch (System.Exception ex) { System.Console.Error.WriteLine(ex.Message); return 1; }
        // The created flag is false if another process already made this mutex, and using holds it
        // until Main returns.
        using var mutex = new System.Threading.Mutex(true, @"Local\CALLARELFirmenTool.FahrerApp", out var created);
        if (!created || InstanceLock.HeldElsewhere()) { System.Windows.Forms.MessageBox.Show("Die Fahrer-App läuft bereits."); return 0; }
        try { System.Windows.Forms.Application.Run(new DriverWindow(null)); return 0; }
        catch (System.Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message, "Fahrer-App"); return 1; }
    }

    static int TestSpool(string path)
    {
        try
        {
            var raw = System.Environment.GetEnvironmentVariable("CALLAREL_TEST_URL") ?? "";
            // An unparsable URL throws here and ends with exit code 1.
            if (!new System.Uri(raw).IsLoopback) return 2;
            using var connection = new Connection(raw, System.Environment.GetEnvironmentVariable("CALLAREL_TEST_TOKEN") ?? "");
            var state = new LocalState { PairedAt = System.DateTimeOffset.MinValue };
            var reader = new TelemetryReader(System.IO.Path.GetFullPath(path), state);
            // Blocks synchronously on the async send, with no cancellation and an empty callback.
            reader.Send(connection, () => { }, System.Threading.CancellationToken.None, true).GetAwaiter().GetResult();
            return 0;
        }
        catch (System.Exception ex) { System.Console.Error.WriteLine(ex.Message); return 1; }
    }
}
