/*
 * Each test starts by deleting the files the window exchanges in Root, pointing RVWHEEL_DEVICES at
 * a device file of its own, and writing that file from the fields below that describe a wheel,
 * pedals and a shifter. A test changes those fields and calls Move so the window sees new input.
 * It calls Open to show SetupForm, then runs the message loop with Pump or Until while it polls
 * files such as input.txt. Dispose closes the window, the devices and the game, then removes the
 * device files, which is why tests never run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RVWheel.Tests;

/// <summary>
/// Runs the setup window over the stand-ins from stubs/, with a device file that the test writes,
/// in the folder beside RVWheelSetup.exe where the window exchanges its files.
/// </summary>
public abstract class Harness : IDisposable
{
    protected static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Resolved once, when the class is first used, and it throws if no stubs/build holding
    /// Ride-Win64-Shipping is found above Root.
    /// </summary>
    protected static readonly string Stubs = FindStubs();
    /// <summary>
    /// Unique for each test instance; Force reads the file with ".force" added beside it.
    /// </summary>
    protected readonly string DeviceFile = Path.Combine(Path.GetTempPath(), "rvw-devices-" + Guid.NewGuid().ToString("N") + ".txt");
    protected int Steering;
    /// <summary>
    /// Axis values span -32768 to 32767, so pedals start fully released and the shifter starts at
    /// its centre; a button is 1 while held and 0 otherwise.
    /// </summary>
    protected int[] WheelButtons = new int[4], Pedals = { -32768, -32768, -32768 }, Shifter = { 0, 0 }, ShifterButtons = new int[8];
    protected int Hat;
    protected bool ShifterAttached = true;
    /// <summary>
    /// Written as the third field of a device line; tests use "pid", "none" and "other".
    /// </summary>
    protected string WheelForce = "pid", PedalForce = "none";
    internal Devices Devices;
    internal SetupForm Form;
    Process game;

    static string FindStubs()
    {
        // Walks from Root up through each parent folder and stops at the first one that has the
        // built program.
        for (var dir = new DirectoryInfo(Root); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "build", "Ride-Win64-Shipping"))) return Path.Combine(dir.FullName, "stubs", "build");
        throw new InvalidOperationException("Build the stand-ins first: make -C stubs");
    }

    protected Harness()
    {
        // Leftovers from an earlier test could satisfy a later Until at once, so they are removed
        // before anything starts.
        foreach (string name in new[] { "input.txt", "game-status.txt", "action-status.txt", "ffb-output.txt", "ffb-device-status.txt", "shifter-signals.txt", "last-calibration.txt" })
            File.Delete(Path.Combine(Root, name));
        foreach (string profile in Directory.GetFiles(Root, "profile.json*")) File.Delete(profile);
        // Processes started later by Run or StartGame inherit this variable, and so they read the
        // same device file.
        Environment.SetEnvironmentVariable("RVWHEEL_DEVICES", DeviceFile);
        Move();
    }

    /// <summary>
    /// An empty list is written as "-", so each device line keeps the same number of fields.
    /// </summary>
    static string List(int[] values) => values.Length == 0 ? "-" : string.Join(",", values);

    /// <summary>
    /// Rewrites the device file whole, so the stand-in never reads half a file.
    /// </summary>
    protected void Move()
    {
        // Each line holds VID, PID, force kind, axes, buttons, hat and name. When ShifterAttached
        // is false the shifter line is left out, so the device looks unplugged.
        Bridge.Write(DeviceFile, $"1209 5701 {WheelForce} {Steering} {List(WheelButtons)} - Test Wheel\n1209 5702 {PedalForce} {List(Pedals)} - - Test Pedals\n"
            + (ShifterAttached ? $"1209 5703 none {List(Shifter)} {List(ShifterButtons)} {Hat} Test Shifter\n" : ""));
    }

    internal void Open()
    {
        Devices = new Devices();
        Form = new SetupForm(Devices);
        Form.Show();
        Pump(200);
    }

    protected static void Pump(int milliseconds)
    {
        // The test thread owns the window, so DoEvents is what lets its timers and clicks run
        // while the test waits.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(5)) Application.DoEvents();
    }

    protected static void Until(Func<bool> condition, int milliseconds = 5000)
    {
        // Stops when the condition holds or the time runs out. The condition is then checked once
        // more, and a failure shows input.txt and ffb-device-status.txt.
        for (var clock = Stopwatch.StartNew(); !condition() && clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(5)) Application.DoEvents();
        Assert.True(condition(), "input.txt: " + Read("input.txt") + "ffb-device-status.txt: " + Read("ffb-device-status.txt"));
    }

    /// <summary>
    /// Reads a private SetupForm field by name; with an unknown name GetField returns null and the
    /// call throws.
    /// </summary>
    internal T Get<T>(string field) => (T)typeof(SetupForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    internal Profile Profile => Get<Profile>("profile");
    internal AxisRow Row(string list, int index) => Get<List<AxisRow>>(list)[index];

    /// <summary>
    /// Lists every descendant, depth first, each control before its children.
    /// </summary>
    internal static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    /// <summary>
    /// A button on a hidden page does not click, so its page is shown first, as a user would.
    /// </summary>
    internal static void Click(AxisRow row, string text)
    {
        // The row's Tag holds its group box; the loop climbs to the TabPage that holds it and
        // shows that page.
        Control group = (Control)row.Live.Tag, page = group;
        while (!(page is TabPage)) page = page.Parent;
        ((TabControl)page.Parent).SelectedTab = (TabPage)page;
        // First throws when no button in the group has exactly this text.
        All(group).OfType<Button>().First(b => b.Text == text).PerformClick();
    }
    internal static void Choose(AxisRow row, string device) => row.DeviceBox.SelectedItem = row.DeviceBox.Items.OfType<Device>().First(d => d.Name == device);

    /// <summary>
    /// Writes a profile.json whose steering is the device with the given key.
    /// </summary>
    protected static void WriteSteeringProfile(string key) => File.WriteAllText(Path.Combine(Root, "profile.json"), "{\"Version\":4,\"Steering\":{\"DeviceKey\":\"" + key + "\"},\"Throttle\":{},\"Brake\":{},\"Handbrake\":{}}");
    /// <summary>
    /// A missing file reads as "", so conditions can poll before the window first writes it.
    /// </summary>
    protected static string Read(string name) => File.Exists(Path.Combine(Root, name)) ? File.ReadAllText(Path.Combine(Root, name)) : "";
    /// <summary>
    /// The fields of the last RVW6 line: 3 live, 4-8 the outputs, 9 engine presses, 10 gear.
    /// </summary>
    protected static string[] Line() => Read("input.txt").Split(' ');
    /// <summary>
    /// The device side adds a line for each start or stop, such as "&lt;instance&gt; started 1500
    /// Test Wheel".
    /// </summary>
    protected string Force() => File.Exists(DeviceFile + ".force") ? File.ReadAllText(DeviceFile + ".force") : "";

    protected void StartGame()
    {
        // Root loses its trailing slash and is quoted as the game's one argument; ffb-output.txt
        // appearing shows the game side is running.
        game = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "Ride-Win64-Shipping"), "\"" + Root.TrimEnd('/') + "\"") { UseShellExecute = false });
        Until(() => File.Exists(Path.Combine(Root, "ffb-output.txt")));
    }

    /// <summary>
    /// WaitForExit makes sure the process is gone before the next step checks the force file.
    /// </summary>
    protected void StopGame() { game.Kill(); game.WaitForExit(); }

    public void Dispose()
    {
        // The window closes first, since closing it writes the final neutral line and stops the
        // force output, and only then are the devices and the game released.
        if (Form != null && !Form.IsDisposed) Form.Close();
        Devices?.Dispose();
        if (game != null && !game.HasExited) StopGame();
        File.Delete(DeviceFile);
        File.Delete(DeviceFile + ".force");
    }
}
