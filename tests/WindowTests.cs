/*
 * Uses SetupForm as a user would, by choosing devices, clicking buttons, and moving axes and
 * buttons through the device file. Each test then checks the window, profile.json, input.txt or
 * the force log. Input and force feedback are followed across game starts, device changes and the
 * closing of the window.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RVWheel.Tests;

public class WindowTests : Harness
{
    /// <summary>
    /// The invariant culture reads "0.490000" the same way under any locale.
    /// </summary>
    static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    [Fact]
    public void WindowOpensWithThreePagesAndTheDevices()
    {
        Open();
        Assert.Equal(new[] { "Driving controls", "Gear bindings", "Driving actions" }, All(Form).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Equal(new[] { "Test Wheel", "Test Pedals", "Test Shifter" }, Row("rows", 0).DeviceBox.Items.OfType<Device>().Select(d => d.Name));
        // RVW6 as field 0 shows the window has begun writing input.txt.
        Until(() => Line()[0] == "RVW6");
    }

    [Fact]
    public void AxesCalibrateByAutoCalibrateAndReadButtons()
    {
        Open();
        AxisRow throttle = Row("rows", 1), brake = Row("rows", 2);
        Choose(throttle, "Test Pedals");
        // During the 8 s window the pedal sweeps from -32768 to 32767 and back, so both ends are
        // caught, and Until allows 9000 ms for the result.
        Click(throttle, "Auto calibrate (8s)");
        Pump(1500);
        Pedals[0] = 32767; Move(); Pump(1500);
        Pedals[0] = -32768; Move();
        Until(() => Read("last-calibration.txt").EndsWith("Selected=0"), 9000);
        Assert.StartsWith("Throttle\nAxis 0: start=-32768 min=-32768 max=32767", Read("last-calibration.txt"));
        Pedals[0] = 0; Move();
        // Raw 0 sits halfway through the calibrated range, and the test expects output 0.490 with
        // the gauge at 489.
        Until(() => throttle.Live.Text.StartsWith("Raw 0 | Output 0.490 | Calibrated [-32768"));
        Assert.Equal(489, throttle.Gauge.Value);

        Choose(brake, "Test Pedals");
        // Axis 1 is read from Pedals[1].
        brake.AxisBox.SelectedIndex = 1;
        Pump(100);
        // Released is read at -32768 and pressed at 32767, so raw 32767 gives 1.000, and once
        // inverted it gives 0.000.
        Click(brake, "Read released");
        Pedals[1] = 32767; Move(); Pump(100);
        Click(brake, "Read pressed");
        Until(() => brake.Live.Text.StartsWith("Raw 32767 | Output 1.000 | Calibrated"));
        All((Control)brake.Live.Tag).OfType<CheckBox>().Single(c => c.Text == "Invert").Checked = true;
        Until(() => brake.Live.Text.StartsWith("Raw 32767 | Output 0.000"));
        Assert.True(Profile.Brake.Invert && Profile.Brake.Axis == 1);
        Assert.Contains("\"Invert\":true", Read("profile.json"));
    }

    [Fact]
    public void BindTakesTheNextButtonDownAndClearUnbinds()
    {
        // Button 0 is already held before binding starts, and it must not be taken; only button 2,
        // pressed later, binds.
        WheelButtons[0] = 1; Move();
        Open();
        AxisRow engine = Row("rows", 5);
        Click(engine, "Bind (10s)");
        Pump(300);
        Assert.Equal("", Profile.Engine.DeviceKey);
        WheelButtons[2] = 1; Move();
        Until(() => Profile.Engine.DeviceKey != "");
        // For a button binding, Axis holds the button index.
        Assert.Equal(2, Profile.Engine.Axis);
        Assert.Contains("Test Wheel", engine.DeviceBox.SelectedItem.ToString());
        Click(engine, "Clear");
        Assert.Equal("", Profile.Engine.DeviceKey);
        // Clear empties DeviceKey and saves, and it keeps Axis at 2.
        Assert.Contains("\"Engine\":{\"Axis\":2,\"Center\":0,\"CenterCaptured\":false,\"Deadzone\":0.02,\"DefaultSteeringRange\":true,\"DeviceKey\":\"\"", Read("profile.json"));
    }

    [Fact]
    public void GearsAreRecognisedFromCapturedPositions()
    {
        Open();
        // Sets the shifter position and buttons, captures them for one gear row, and waits until
        // the row's binding becomes a position pattern.
        void Capture(int row, int x, int y, int button)
        {
            Shifter = new[] { x, y }; ShifterButtons = new int[8]; if (button >= 0) ShifterButtons[button] = 1; Move();
            AxisRow gear = Row("gearRows", row);
            Choose(gear, "Test Shifter");
            Click(gear, "Capture position (3s)");
            Until(() => gear.Binding.PositionPattern, 6000);
        }
        Capture(3, -32768, -32768, 0);
        Capture(4, -32768, 32767, -1);
        Assert.Equal(new[] { -32768, 32767 }, Profile.Gears[4].PatternAxes);
        // Field 10 follows the captured rows: 4 at row 4's position, 3 at row 3's position with
        // button 0, and 2 at the centre with no button.
        Until(() => Line()[10] == "4");
        Shifter = new[] { -32768, -32768 }; ShifterButtons[0] = 1; Move();
        Until(() => Line()[10] == "3");
        Shifter = new[] { 0, 0 }; ShifterButtons[0] = 0; Move();
        Until(() => Line()[10] == "2");
        Until(() => Read("shifter-signals.txt") == "Test Shifter\nLIVE axes=[0,0] POV=[0] buttons=[]");
        Assert.Contains("LIVE axes=[0,0]", Get<Label>("gearSignals").Text);

        // Row 5 gets the same position and button as row 3, and at that position field 10 then
        // reads -99.
        Capture(5, -32768, -32768, 0);
        Until(() => Line()[10] == "-99");
        Shifter = new[] { 0, 0 }; ShifterButtons[0] = 0; Move();
        Until(() => Line()[10] == "2");
        // Once the shifter is unplugged, field 10 reads -99 as well.
        ShifterAttached = false; Move();
        Until(() => Line()[10] == "-99");
    }

    [Fact]
    public void InputIsLiveOnlyWhileTheGameHasFocusAndDisarmsOnDeviceChange()
    {
        // 16384 is about half of the right-hand travel.
        Steering = 16384; Move();
        Open();
        Choose(Row("rows", 0), "Test Wheel");
        Click(Row("rows", 5), "Bind (10s)");
        WheelButtons[1] = 1; Move();
        Until(() => Profile.Engine.Axis == 1 && Profile.Engine.DeviceKey != "");
        // Before the game starts, field 3 is 0 and steering output is 0 even though the wheel is
        // turned.
        Until(() => Line()[3] == "0" && Line()[4] == "0.000000");
        StartGame();
        Until(() => Line()[3] == "1");
        // 16384 of 32767 should give steering between 0.48 and 0.5.
        Assert.InRange(Number(Line()[4]), 0.48, 0.5);
        Assert.Equal("0", Line()[9]);
        // A release then a press counts one engine press in field 9; the wait of 300 ms shows the
        // held button is not counted again.
        WheelButtons[1] = 0; Move(); Pump(100);
        WheelButtons[1] = 1; Move();
        Until(() => Line()[9] == "1");
        Pump(300);
        Assert.Equal("1", Line()[9]);

        // Changing the set of devices disarms input, saves EnableInput as false and zeroes the
        // outputs.
        ShifterAttached = false; Move();
        Until(() => Line()[3] == "0", 3000);
        Assert.False(Get<CheckBox>("enabled").Checked);
        Assert.Contains("\"EnableInput\":false", Read("profile.json"));
        Assert.Equal(new[] { "0.000000", "0.000000", "0.000000" }, Line().Skip(4).Take(3));
        Form.Close();
        // After Close, fields 3 to 10 are neutral: live 0, five zero outputs, the engine count
        // kept at 1, and gear -99.
        Assert.Equal(new[] { "0", "0.000000", "0.000000", "0.000000", "0.000000", "0.000000", "1", "-99" }, Line().Skip(3).Take(8));
    }

    [Fact]
    public void GameStatusShowsOnBothPages()
    {
        // Written before Open so that the first refresh shows them on both the driving and the
        // gear pages.
        File.WriteAllText(Path.Combine(Root, "game-status.txt"), "live steering=0.250");
        File.WriteAllText(Path.Combine(Root, "action-status.txt"), "1,0,2,0,0");
        Open();
        Until(() => Get<Label>("gameStatus").Text == "Game: live steering=0.250 | Actions: 1,0,2,0,0", 2000);
        Assert.Equal(Get<Label>("gameStatus").Text, Get<Label>("gearGameStatus").Text);
    }

    [Fact]
    public void SettingsAreSavedAndReadAtTheNextStart()
    {
        Open();
        Choose(Row("rows", 0), "Test Wheel");
        All(Form).OfType<CheckBox>().Single(c => c.Text == "Override driving FOV").Checked = true;
        // The only spin box with a maximum of 2520 sets VisualWheelDegrees.
        All(Form).OfType<NumericUpDown>().Single(n => n.Maximum == 2520).Value = 1080;
        Get<CheckBox>("realisticShifting").Checked = false;
        Get<CheckBox>("forceFeedbackEnabled").Checked = true;
        Get<NumericUpDown>("forceFeedbackStrength").Value = 55;
        Get<CheckBox>("enabled").Checked = false;
        string wheel = Profile.Steering.DeviceKey;
        // Both are released so that the reopened window reads the saved profile.json.
        Form.Close(); Devices.Dispose();
        Open();
        // DrivingFov stays at its default of 110, since only the override box was ticked.
        Assert.Equal(new object[] { 110, 1080, false, true, 55, false, wheel }, new object[] { Profile.DrivingFov, Profile.VisualWheelDegrees, Profile.RealisticShifting, Profile.ForceFeedbackEnabled, Profile.ForceFeedbackStrength, Profile.EnableInput, Profile.Steering.DeviceKey });
        Assert.False(Get<CheckBox>("enabled").Checked);
        Assert.Equal("Test Wheel", ((Device)Row("rows", 0).DeviceBox.SelectedItem).Name);
        Assert.Equal(55, Get<NumericUpDown>("forceFeedbackStrength").Value);
    }

    [Fact]
    public void ForceFollowsTheGameCappedAtThirtyPercentAndStops()
    {
        // Wheel turned fully left.
        Steering = -32768; Move();
        Open();
        // Test Wheel is the only device with force kind "pid", so it is chosen on its own, and its
        // instance is saved at once.
        Assert.Equal("Test Wheel", ((ForceFeedbackDevice)Get<ComboBox>("forceFeedbackDevice").SelectedItem).Name);
        Assert.Contains("\"ForceFeedbackDeviceInstance\":\"" + Profile.ForceFeedbackDeviceInstance + "\"", Read("profile.json"));
        Choose(Row("rows", 0), "Test Wheel");
        Get<CheckBox>("forceFeedbackEnabled").Checked = true;
        Get<CheckBox>("forceFeedbackOutputEnabled").Checked = true;
        // At strength 100 the force is still held to 30 %, so full left sends 3000 of 10000.
        Get<NumericUpDown>("forceFeedbackStrength").Value = 100;
        StartGame();
        Until(() => Force().Contains(Profile.ForceFeedbackDeviceInstance + " started 3000 Test Wheel\n"));
        Assert.StartsWith("Sending constant force 3000 of 10000", Get<Label>("forceFeedbackStatus").Text);
        Assert.Contains("status=Sending constant force 3000", Read("ffb-device-status.txt"));
        Steering = 16384; Move();
        // With the wheel about half right, the force turns negative, to -1469.
        Until(() => Force().Contains(Profile.ForceFeedbackDeviceInstance + " started -1469 "));
        // Stopping the game stops the force, and starting it again resumes the force without any
        // further step.
        StopGame();
        Until(() => Force().Contains(Profile.ForceFeedbackDeviceInstance + " stopped "));
        StartGame();
        Until(() => Force().Contains(Profile.ForceFeedbackDeviceInstance + " started -1469 "));
        // Closing the window stops the force and ends the status file with the reason.
        Form.Close();
        Assert.Contains(Profile.ForceFeedbackDeviceInstance + " stopped ", Force());
        Assert.EndsWith("output stopped: setup closed\n", Read("ffb-device-status.txt"));
    }
}
