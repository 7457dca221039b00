/*
 * Checks that CameraBindings.Install rewrites a controls profile so each mouse-driven look mix is
 * gated by a laptop pointer term, keeps a one-time backup of the untouched file, and refuses files
 * it cannot handle without writing anything. Each test writes its own profile through Profile.
 */
using Xunit;

namespace FahrerApp.Tests;

public class CameraBindingsTests
{
    /// <summary>
    /// A fresh GUID-named folder per call keeps each test's profile and its .bak file apart from
    /// every other run.
    /// </summary>
    private static string Profile(string content)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "controls.sii");
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void MouseCameraMixesAreGatedOnceWithBackup()
    {
        const string original = """
            SiiNunit
            {
            input_config : .config {
             config_lines: 4
             config_lines[0]: "device keyboard `di8.keyboard`"
             config_lines[1]: "device mouse `fusion.mouse`"
             config_lines[2]: "mix lookleft `-mouse.x?0`"
             config_lines[3]: "mix accelerate `keyboard.w?0`"
            }
            }
            """;
        string path = Profile(original);

        // The first install reports a change, and the backup holds the exact original text.
        Assert.True(CameraBindings.Install(path));
        Assert.Equal(original, File.ReadAllText(path + ".bak"));
        string[] lines = File.ReadAllLines(path);
        // Skip(3) passes the SiiNunit header, brace and input_config line. The count rises from 4
        // to 5, the laptop device is inserted right after the mouse device, the lookleft mix is
        // wrapped as (mix)*(1-laptop.pointer?0), and the keyboard mix keeps its text but moves
        // from index 3 to 4.
        Assert.Equal(
            [
                " config_lines: 5",
                " config_lines[0]: \"device keyboard `di8.keyboard`\"",
                " config_lines[1]: \"device mouse `fusion.mouse`\"",
                " config_lines[2]: \"device laptop `callarel.laptop_mouse`\"",
                " config_lines[3]: \"mix lookleft `(-mouse.x?0)*(1-laptop.pointer?0)`\"",
                " config_lines[4]: \"mix accelerate `keyboard.w?0`\"",
            ],
            lines.Skip(3).Take(6));

        string installed = File.ReadAllText(path);
        // A second install returns false and changes neither file, so the mix is never wrapped
        // twice and the backup never takes edited text.
        Assert.False(CameraBindings.Install(path));
        Assert.Equal(installed, File.ReadAllText(path));
        Assert.Equal(original, File.ReadAllText(path + ".bak"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BinaryFileOrOneWithoutMouseCameraIsRefused(bool text)
    {
        // With text true, the profile is readable but has no mouse mix; with text false, it is a
        // binary-looking body.
        string path = Profile(text
            ? "SiiNunit\n{\ninput_config : .config {\n config_lines: 1\n config_lines[0]: \"mix accelerate `keyboard.w?0`\"\n}\n}\n"
            : "ScsC\0\u0001\u00ff\u0002binary");
        string before = File.ReadAllText(path);

        // Both cases throw InvalidDataException, leaving the file as it was and creating no
        // backup.
        Assert.Throws<InvalidDataException>(() => CameraBindings.Install(path));
        Assert.Equal(before, File.ReadAllText(path));
        Assert.False(File.Exists(path + ".bak"));
    }
}
