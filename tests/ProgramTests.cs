/*
 * Starts the built FahrerApp.exe under mono with a throwaway HOME, then checks that
 * InstanceLock.HeldElsewhere sees the lock that process holds.
 */
using System.Diagnostics;
using Xunit;

namespace FahrerApp.Tests;

public class ProgramTests
{
    [Fact]
    public void ASecondStartFindsTheRunningInstance()
    {
        var lockFile = Path.Combine(Path.GetTempPath(), "CALLARELFirmenTool.FahrerApp.lock");
        // Deleting any leftover lock file first makes the wait below depend on this start alone.
        File.Delete(lockFile);
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "FahrerApp.exe")) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = Directory.CreateTempSubdirectory().FullName;
        using var first = Process.Start(start)!;
        try
        {
            // Polls for up to 300 × 100 ms, that is 30 seconds, for the lock file to appear.
            for (var i = 0; i < 300 && !File.Exists(lockFile); i++) Thread.Sleep(100);
            // The first instance locks the file right after creating it.
            Thread.Sleep(1000);
            Assert.True(InstanceLock.HeldElsewhere());
        }
        finally { first.Kill(); }
    }
}
