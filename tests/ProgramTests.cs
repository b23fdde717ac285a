/*
 * Runs RVWheelSetup.exe under mono with one switch, returns what it printed to standard output,
 * and fails unless it exits with 0.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RVWheel.Tests;

public class ProgramTests : Harness
{
    static string Run(string arguments)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "RVWheelSetup.exe") + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(start);
        // Reading all output before WaitForExit keeps a full pipe from stalling the child process.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    [Fact]
    public void SelfTestPrintsPass()
    {
        Assert.StartsWith("PASS", Run("--self-test"));
    }

    [Fact]
    public void DevicesListsSdlDirectInputAndTheHidPidProbe()
    {
        string[] lines = Run("--devices").Split('\n');
        Assert.Equal("Test Wheel (1 axes, 4 buttons, 0 POV)", lines[0]);
        Assert.Equal("Test Shifter (2 axes, 8 buttons, 1 POV)", lines[6]);
        Assert.Equal("DirectInput attached devices:", lines[9]);
        Assert.EndsWith("| DirectInput FFB: reported | constant-force effect: reported", lines[10]);
        Assert.EndsWith("| DirectInput FFB: not reported | constant-force effect: not reported", lines[11]);
        Assert.Equal("HID PID capability probe: no steering device chosen in profile.json", lines[13]);
        Assert.Equal("Devices: 3", lines[14]);

        // Choosing Test Wheel, whose force kind is "pid", makes the probe name its VID, PID and
        // the HID PID class driver.
        WriteSteeringProfile(lines[1].Trim());
        Assert.Contains("HID PID capability probe: steering VID 1209 PID 5701 (Test Wheel) uses the HID PID class driver\nDevices: 3", Run("--devices"));
    }
}
