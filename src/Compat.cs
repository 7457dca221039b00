namespace FahrerApp;

/// <summary>
/// The program targets net48, which lacks these newer members that the code uses and that Polyfill
/// does not supply; C# 14 extension members fill them with the framework's own means.
/// </summary>
internal static class CompatDateTime
{
    extension(DateTime)
    {
        internal static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
    extension(Environment)
    {
        internal static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }
    extension(Path)
    {
        /// <summary>A drive path with its root separator, a UNC path, or a rooted path on Unix.</summary>
        internal static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal) :
            path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal);
    }
    extension(double)
    {
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48 names the starting folder SelectedPath and has no separate title.</summary>
        internal string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
        internal bool UseDescriptionForTitle { get => false; set { } }
    }
}

/// <summary>A second class, because two static extensions named UnixEpoch can't share one.</summary>
internal static class CompatDateTimeOffset
{
    extension(DateTimeOffset)
    {
        internal static DateTimeOffset UnixEpoch => new(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }
}

/// <summary>
/// Mono keeps named mutexes inside one process, so there the one-instance rule also takes an
/// advisory lock (fcntl, seen by every process) on a file in the temp folder. On Windows the
/// mutex alone decides.
/// </summary>
internal static class InstanceLock
{
    private static FileStream? file;

    internal static bool HeldElsewhere()
    {
        if (Type.GetType("Mono.Runtime") is null) return false;
        file = new FileStream(Path.Combine(Path.GetTempPath(), "CALLARELFirmenTool.FahrerApp.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { file.Lock(0, 1); return false; }
        catch (IOException) { return true; }
    }
}

/// <summary>What the .NET 6+ generator writes for a Windows Forms program.</summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
