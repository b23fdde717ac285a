/*
 * Checks the rules underneath the window. HidPidProbe reads the steering key from profile.json and
 * looks the device up. DirectInputForceFeedback moves its force output between devices. A failing
 * file write stops input, and an old or broken profile.json is upgraded or kept aside.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RVWheel.Tests;

public class RuleTests : Harness
{
    [Fact]
    public void HidPidProbeTellsOtherDriversAndDevicesWithoutForceApart()
    {
        string profile = Path.Combine(Root, "profile.json");
        Assert.Equal("HID PID capability probe: no steering device chosen in profile.json", HidPidProbe.ReadSelectedSteeringDevice(profile));
        string wheel, pedals;
        // Items follow the device file order, so 0 is the wheel and 1 the pedals; the Devices are
        // disposed once the keys are read.
        using (var devices = new Devices()) { wheel = devices.Items[0].Key; pedals = devices.Items[1].Key; }
        // With force kind "other" the probe says that another driver serves the wheel.
        WheelForce = "other"; Move();
        WriteSteeringProfile(wheel);
        Assert.StartsWith("HID PID capability probe: steering VID 1209 PID 5701 (Test Wheel) uses another force-feedback driver {", HidPidProbe.ReadSelectedSteeringDevice(profile));
        WriteSteeringProfile(pedals);
        // The pedals keep force kind "none", so DirectInput lists no force device for their VID
        // and PID.
        Assert.Equal("HID PID capability probe: DirectInput lists no force-feedback device for steering VID 1209 PID 5702", HidPidProbe.ReadSelectedSteeringDevice(profile));
    }

    [Fact]
    public void ForceOutputReportsFailuresRetriesAndMovesBetweenDevices()
    {
        // Force kind "other" puts the pedals among the force devices too, so Single below finds
        // them.
        PedalForce = "other"; Move();
        var found = DirectInputProbe.EnumerateForceFeedbackDevices();
        string wheel = found.Single(d => d.Name == "Test Wheel").InstanceGuid.ToString("D"), pedals = found.Single(d => d.Name == "Test Pedals").InstanceGuid.ToString("D");
        var window = new IntPtr(1);
        using var output = new DirectInputForceFeedback();
        // An instance that no device has fails in CreateDevice, and the result is reported as text
        // instead of being thrown.
        Assert.Equal("Force output stopped: CreateDevice failed: 0x80040154", output.Update(window, Guid.NewGuid().ToString("D"), true, 0.5));
        // A force of 0.5 becomes 1500 of 10000, and -2 becomes -3000, so values past ±1 stop at
        // 3000.
        Assert.StartsWith("Sending constant force 1500 of 10000", output.Update(window, wheel, true, 0.5));
        Assert.Contains(wheel + " started 1500 Test Wheel\n", Force());
        // Moving to another instance first stops the old device with 0, then starts the new one.
        Assert.StartsWith("Sending constant force -3000 of 10000", output.Update(window, pedals, true, -2));
        Assert.Contains(wheel + " stopped 0 Test Wheel\n", Force());
        Assert.Contains(pedals + " started -3000 Test Pedals\n", Force());
        output.Update(window, pedals, false, 1);
        Assert.Contains(pedals + " stopped", Force());
    }

    [Fact]
    public void FailingTickDisarmsInputAndWritesNeutralLines()
    {
        // A folder at the path of this .tmp file makes the window's write of shifter-signals.txt
        // fail on every tick.
        string blocked = Path.Combine(Root, "shifter-signals.txt.tmp");
        Directory.CreateDirectory(blocked);
        try
        {
            Open();
            Choose(Row("rows", 0), "Test Wheel");
            // Field 11 reads 1 while input is armed; the failing write must then stop input and
            // clear the checkbox.
            Until(() => Line()[11] == "1");
            Until(() => Get<Label>("status").Text.StartsWith("Input stopped: "), 3000);
            Assert.False(Get<CheckBox>("enabled").Checked);
            // The neutral line has live 0, output 0.000000, gear -99 and field 11 at 0.
            Assert.Equal(new[] { "0", "0.000000", "-99", "0" }, new[] { Line()[3], Line()[4], Line()[10], Line()[11] });
        }
        finally { Directory.Delete(blocked); }
    }

    [Fact]
    public void OlderProfileIsUpgradedAndUnreadableOneIsKeptAside()
    {
        string path = Path.Combine(Root, "profile.json");
        // A version 2 profile with a driving FOV of 200 and input switched off.
        File.WriteAllText(path, "{\"Version\":2,\"Steering\":{},\"Throttle\":{},\"Brake\":{},\"Handbrake\":{},\"DrivingFov\":200,\"EnableInput\":false}");
        Open();
        // The upgrade gives version 4 and five actions, brings the FOV of 200 down to 150, keeps
        // input off and sets strength 30.
        Assert.Equal(new object[] { 4, 150, false, 5, 30 }, new object[] { Profile.Version, Profile.DrivingFov, Profile.EnableInput, Profile.Actions.Length, Profile.ForceFeedbackStrength });
        Assert.Empty(Directory.GetFiles(Root, "profile.json.invalid-*"));
        // Both are released so that the second Open reads profile.json again from disk.
        Form.Close(); Devices.Dispose();

        File.WriteAllText(path, "{not a profile");
        // The message box about the kept copy is modal; this timer answers it as a user would.
        using var answer = new Timer { Interval = 100 };
        // A WinForms timer whose ticks run during Open's message pumping; it closes every open
        // form other than SetupForm.
        answer.Tick += (s, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is SetupForm)).ToList()) box.Close(); };
        answer.Start();
        Open();
        // The broken text is kept byte for byte in exactly one profile.json.invalid-* file.
        Assert.Equal("{not a profile", File.ReadAllText(Directory.GetFiles(Root, "profile.json.invalid-*").Single()));
        Assert.True(Profile.EnableInput);
        // A fresh profile has input on and a FOV of 110, shown in the only spin box whose maximum
        // is 150.
        Assert.Equal(110, All(Form).OfType<NumericUpDown>().Single(n => n.Maximum == 150).Value);
    }
}
