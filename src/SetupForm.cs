/*
 * A Windows Forms setup window that maps SDL joystick axes and buttons to steering, pedals,
 * engine, gears and driving actions, and keeps those mappings in a JSON profile that is saved
 * after each edit. A 16 ms timer drives everything. Each tick advances any running calibration or
 * binding capture, samples every bound control, works out the selected gear, and writes one input
 * line through Bridge. Each tick also passes a torque value read from a file to a DirectInput
 * force-feedback output. While any capture is running, or the game window is not in front, the
 * line is sent as inactive with zeroed axes. Two loading flags keep the combo-box handlers from
 * wiping calibration or saving while the lists are rebuilt in code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace RVWheel
{
    /// <summary>
    /// All per-device reads go through SDL calls on Device.Handle, after devices.Update() has
    /// refreshed the state within the same tick.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Running auto-calibration, or null when idle. While it is non-null, TickInput keeps
        /// driving input inactive.
        /// </summary>
        private CaptureState capture;
        /// <summary>
        /// Running gear-position capture, or null. It blocks input in the same way as capture.
        /// </summary>
        private PositionCapture positionCapture;
        /// <summary>
        /// Row that is waiting for a button press, or null. The wait gives up at buttonDeadline.
        /// </summary>
        private AxisRow buttonCapture;
        private DateTime buttonDeadline;
        /// <summary>
        /// Keys of the form "deviceKey#buttonIndex" for buttons that were already down when
        /// listening began, so that a button held at that moment cannot bind itself.
        /// </summary>
        private readonly HashSet<string> buttonBaseline = new HashSet<string>();
        private readonly Devices devices;
        private Profile profile;
        /// <summary>
        /// Indices 0–4 are the axis rows in the order of the names array in the constructor, and
        /// index 5 is the engine button. TickInput relies on this order through its i &lt; 3, i
        /// &lt; 5 and i == 5 checks.
        /// </summary>
        private readonly List<AxisRow> rows = new List<AxisRow>();
        private readonly List<AxisRow> gearRows = new List<AxisRow>();
        private readonly List<AxisRow> actionRows = new List<AxisRow>();
        /// <summary>
        /// Press counters for each action, sent with every input line. They only ever grow, one
        /// step for each rising edge seen while input is active.
        /// </summary>
        private readonly long[] actionCounts = new long[ActionCatalog.Names.Length];
        /// <summary>
        /// Button state of each action on the previous tick, used to find rising edges.
        /// </summary>
        private readonly bool[] actionWasDown = new bool[ActionCatalog.Names.Length];
        private readonly CheckBox enabled = new CheckBox { Text = "Enable driving input", AutoSize = true };
        private readonly CheckBox realisticShifting = new CheckBox { Text = "Require the clutch to engage gears (realistic shifting)", AutoSize = true };
        private readonly CheckBox forceFeedbackEnabled = new CheckBox { Text = "Enable force feedback", AutoSize = true };
        private readonly CheckBox forceFeedbackOutputEnabled = new CheckBox { Text = "Send force to selected device", AutoSize = true };
        private readonly ComboBox forceFeedbackDevice = new ComboBox { Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Button refreshForceFeedbackDevices = new Button { Text = "Refresh devices", AutoSize = true };
        private readonly NumericUpDown forceFeedbackStrength = new NumericUpDown { Minimum = 0, Maximum = 100, Increment = 1, Width = 55 };
        private readonly Label forceFeedbackStatus = new Label { AutoSize = true, MaximumSize = new Size(1000, 0) };
        private readonly Label status = new Label { AutoSize = true };
        private readonly Label buttons = new Label { AutoSize = true };
        private readonly Label gameStatus = new Label { AutoSize = true };
        private readonly Label gearSignals = new Label { AutoSize = true, MaximumSize = new Size(1030, 0) };
        private readonly Label gearCaptureStatus = new Label { AutoSize = true, MaximumSize = new Size(1030, 0), Text = "Capture result: none yet" };
        private readonly Label gearGameStatus = new Label { AutoSize = true, MaximumSize = new Size(1030, 0) };
        private readonly ProgressBar gearCaptureProgress = new ProgressBar { Minimum = 0, Maximum = 1000, Width = 980, Height = 20 };
        /// <summary>
        /// 16 ms gives about 62 ticks a second. All device polling and file output runs on this
        /// UI-thread timer.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Written into every input line together with sequence, which is incremented before each
        /// write.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString("N");
        private readonly DirectInputForceFeedback forceOutput = new DirectInputForceFeedback();
        private readonly Stopwatch refresh = Stopwatch.StartNew();
        private long sequence;
        /// <summary>
        /// Total count of engine-button rising edges while input was active. It is sent as a total
        /// rather than as a pressed flag.
        /// </summary>
        private long enginePresses;
        /// <summary>
        /// True while combo boxes are filled in code. The device and axis handlers return early so
        /// that no calibration is cleared and no save happens.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Same guard for the force-feedback device combo box.
        /// </summary>
        private bool loadingForceFeedbackDevices;
        private bool engineHeld;
        private List<ForceFeedbackDevice> forceFeedbackDevices = new List<ForceFeedbackDevice>();
        private readonly Stopwatch forceStatusRefresh = Stopwatch.StartNew();
        private string lastForceStatus = "";
        private string notice = "";
        private string gameText = "Waiting for game status";
        private DateTime noticeUntil;
        /// <summary>
        /// Count of consecutive IOException failures writing input.txt. It goes back to 0 after any
        /// write that succeeds.
        /// </summary>
        private int writeFailures;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        /// <summary>
        /// Looks up the process that owns the foreground window and compares its name, ignoring
        /// case, with a fixed process name. Any failure, such as a process that exits during the
        /// lookup, counts as not focused.
        /// </summary>
        private static bool GameFocused()
        {
            try
            {
                uint pid;
                GetWindowThreadProcessId(GetForegroundWindow(), out pid);
                return Process.GetProcessById((int)pid).ProcessName.Equals("Ride-Win64-Shipping", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds three tabs: driving actions, driving controls and gear bindings. The profile must
        /// be loaded before any control, because most controls take their first values from it.
        /// Checkbox values are set before their handlers are attached, so opening the form does not
        /// trigger a save. The timer starts last, once every row exists.
        /// </summary>
        public SetupForm(Devices source)
        {
            devices = source;
            profile = LoadProfile();
            Text = "RV Wheel Support — setup alpha";
            ClientSize = new Size(1120, 800);
            MinimumSize = new Size(1100, 680);
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            TabControl pages = new TabControl { Dock = DockStyle.Fill };
            TabPage controlPage = new TabPage("Driving controls");
            TabPage gearPage = new TabPage("Gear bindings");
            pages.TabPages.Add(controlPage);
            pages.TabPages.Add(gearPage);
            Controls.Add(pages);
            TabPage actionPage = new TabPage("Driving actions");
            pages.TabPages.Add(actionPage);
            FlowLayoutPanel actionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
            actionPage.Controls.Add(actionPanel);
            actionPanel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(1000, 0), Text = "Optional driving buttons: cycle headlights, hold horn, toggle parking and shift up/down. Enable realistic shifting to require the clutch for gear changes." });
            FlowLayoutPanel fieldOfView = new FlowLayoutPanel { Width = 1020, Height = 45 };
            CheckBox fovEnabled = new CheckBox { Text = "Override driving FOV", Checked = profile.DrivingFov > 0, AutoSize = true };
            // A DrivingFov of 0 means no override. In that case the spinner still shows 110 so
            // that ticking the box starts from a usable value.
            NumericUpDown fovValue = new NumericUpDown { Minimum = 60, Maximum = 150, Value = profile.DrivingFov > 0 ? profile.DrivingFov : 110, Width = 65 };
            // Unchecking stores 0, which turns the override off but keeps the spinner value for
            // the next time it is checked.
            Action saveFov = () => { profile.DrivingFov = fovEnabled.Checked ? (int)fovValue.Value : 0; SaveProfile(); };
            fovEnabled.CheckedChanged += (s, e) => saveFov();
            fovValue.ValueChanged += (s, e) => saveFov();
            fieldOfView.Controls.Add(fovEnabled);
            fieldOfView.Controls.Add(fovValue);
            fieldOfView.Controls.Add(new Label { Text = "60–150 degrees; applies in the driver seat only", AutoSize = true });
            actionPanel.Controls.Add(fieldOfView);
            for (int i = 0; i < ActionCatalog.Names.Length; i++)
            {
                // Action bindings are forced to button mode on every start, whatever the loaded
                // profile says.
                profile.Actions[i].IsButton = true;
                AxisRow action = CreateRow(ActionCatalog.Names[i], profile.Actions[i], false, false, true);
                actionRows.Add(action);
                // CreateRow stores the row's GroupBox in Live.Tag. This is how the caller reaches
                // the container it has to add to the panel.
                actionPanel.Controls.Add((Control)action.Live.Tag);
            }
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 13,
                Padding = new Padding(16),
                AutoScroll = true
            };
            controlPage.Controls.Add(panel);
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Auto calibration: start with wheel CENTERED or pedal RELEASED, click Auto calibrate, then sweep that control through its full range."
            });
            // Clamped before the slider and spinner read it, because TrackBar and NumericUpDown
            // throw ArgumentOutOfRangeException when Value is outside Minimum..Maximum.
            profile.VisualWheelDegrees = Math.Max(90, Math.Min(2520, profile.VisualWheelDegrees));
            FlowLayoutPanel visualRange = new FlowLayoutPanel { Width = 1030, Height = 95 };
            Label visualLabel = new Label { AutoSize = true, Text = "Cockpit wheel animation: enter your wheel's total rotation limit (visual only)", Margin = new Padding(4) };
            visualRange.Controls.Add(visualLabel);
            visualRange.SetFlowBreak(visualLabel, true);
            TrackBar spanSlider = new TrackBar { Minimum = 90, Maximum = 2520, Value = profile.VisualWheelDegrees, TickFrequency = 180, SmallChange = 10, LargeChange = 90, Width = 630, Height = 42 };
            NumericUpDown spanNumber = new NumericUpDown { Minimum = 90, Maximum = 2520, Value = profile.VisualWheelDegrees, Increment = 10, Width = 85 };
            Label spanSummary = new Label { AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
            // Setting spanSlider.Value or spanNumber.Value raises ValueChanged, which calls
            // saveSpan again. The flag makes those nested calls return at once, so each change is
            // applied and saved a single time.
            bool spanUpdating = false;
            Action<int> saveSpan = value =>
            {
                if (spanUpdating) return;
                spanUpdating = true;
                profile.VisualWheelDegrees = value;
                spanSlider.Value = value;
                spanNumber.Value = value;
                // For example, 900 shows "900° total / 450° each way", and 1035 shows "517.5° each
                // way".
                spanSummary.Text = value + "° total / " + (value / 2.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "° each way";
                spanUpdating = false;
                SaveProfile();
            };
            spanSlider.ValueChanged += (s, e) => saveSpan(spanSlider.Value);
            spanNumber.ValueChanged += (s, e) => saveSpan((int)spanNumber.Value);
            visualRange.Controls.Add(spanSlider);
            visualRange.Controls.Add(spanNumber);
            visualRange.Controls.Add(spanSummary);
            panel.Controls.Add(visualRange);
            spanSummary.Text = profile.VisualWheelDegrees + "° total / " + (profile.VisualWheelDegrees / 2.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "° each way";
            // The order matters: rows[0] is the steering row (the only one built with steering
            // true), and TickInput treats indices 3 and 4 as the handbrake and clutch.
            string[] names = { "Steering", "Throttle", "Brake", "Handbrake (optional)", "Clutch (optional)" };
            for (int i = 0; i < names.Length; i++)
            {
                AxisRow row = CreateRow(names[i], profile.All[i], i == 0);
                rows.Add(row);
                panel.Controls.Add((Control)row.Live.Tag);
            }
            // The engine is always bound as a button. It is added after the five axis rows, so it
            // becomes rows[5].
            profile.Engine.IsButton = true;
            AxisRow engine = CreateRow("Engine on / off (optional button)", profile.Engine, false, false, false);
            rows.Add(engine);
            panel.Controls.Add((Control)engine.Live.Tag);
            FlowLayoutPanel shifting = new FlowLayoutPanel { AutoSize = true, Width = 1030, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 4, 0, 8) };
            realisticShifting.Checked = profile.RealisticShifting;
            realisticShifting.CheckedChanged += (s, e) =>
            {
                profile.RealisticShifting = realisticShifting.Checked;
                SaveProfile();
            };
            shifting.Controls.Add(realisticShifting);
            FlowLayoutPanel forceFeedback = new FlowLayoutPanel { AutoSize = true, Width = 1020, WrapContents = true };
            forceFeedbackEnabled.Checked = profile.ForceFeedbackEnabled;
            forceFeedbackOutputEnabled.Checked = profile.ForceFeedbackOutputEnabled;
            forceFeedbackStrength.Value = profile.ForceFeedbackStrength;
            forceFeedbackEnabled.CheckedChanged += (s, e) => { profile.ForceFeedbackEnabled = forceFeedbackEnabled.Checked; SaveProfile(); };
            forceFeedbackOutputEnabled.CheckedChanged += (s, e) => { profile.ForceFeedbackOutputEnabled = forceFeedbackOutputEnabled.Checked; SaveProfile(); };
            // The selection is kept as the device instance GUID in "D" format.
            // RefreshForceFeedbackChoices compares against that same format, ignoring case.
            forceFeedbackDevice.SelectedIndexChanged += (s, e) =>
            {
                if (loadingForceFeedbackDevices) return;
                ForceFeedbackDevice d = forceFeedbackDevice.SelectedItem as ForceFeedbackDevice;
                profile.ForceFeedbackDeviceInstance = d == null ? "" : d.InstanceGuid.ToString("D");
                SaveProfile();
            };
            // A manual refresh passes false, so it never picks a device on its own. Only the
            // constructor's call may auto-select a single device.
            refreshForceFeedbackDevices.Click += (s, e) => RefreshForceFeedbackChoices(false);
            forceFeedbackStrength.ValueChanged += (s, e) => { profile.ForceFeedbackStrength = (int)forceFeedbackStrength.Value; SaveProfile(); };
            forceFeedback.Controls.Add(forceFeedbackEnabled);
            forceFeedback.Controls.Add(forceFeedbackOutputEnabled);
            forceFeedback.Controls.Add(new Label { Text = "Output device", AutoSize = true, Padding = new Padding(4, 4, 0, 0) });
            forceFeedback.Controls.Add(forceFeedbackDevice);
            forceFeedback.Controls.Add(refreshForceFeedbackDevices);
            forceFeedback.Controls.Add(new Label { Text = "Strength", AutoSize = true, Padding = new Padding(4, 4, 0, 0) });
            forceFeedback.Controls.Add(forceFeedbackStrength);
            forceFeedback.Controls.Add(new Label { Text = "0–100% (hardware output capped at 30% for first tests)", AutoSize = true, Padding = new Padding(0, 4, 0, 0) });
            shifting.Controls.Add(forceFeedback);
            shifting.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(1000, 0), Text = "Strength scales the game's wheel-force signal. Select the DirectInput force-feedback device that should receive output. Initial hardware output is capped at 30%; use the wheel driver's app for centering and end stops." });
            shifting.Controls.Add(forceFeedbackStatus);
            panel.Controls.Add(shifting);
            FlowLayoutPanel gears = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
            gearPage.Controls.Add(gears);
            gears.Controls.Add(new Label { AutoSize = true, Text = "Select the shifter, put it in a gear, then Capture position and hold it still. Captures axes + buttons, including shared top/bottom signals. Unmatched positions select Neutral." });
            gears.Controls.Add(gearSignals);
            gearSignals.Font = new Font(Font, FontStyle.Bold);
            gearSignals.Padding = new Padding(6);
            gearSignals.BackColor = Color.AliceBlue;
            gears.Controls.Add(gearGameStatus);
            gears.Controls.Add(gearCaptureStatus);
            gears.Controls.Add(gearCaptureProgress);
            // A gear's index here is the value ReadGear returns. For example, Neutral is 2, which
            // is also the result when no gear is engaged.
            string[] gearNames = { "Park", "Reverse", "Neutral", "Gear 1", "Gear 2", "Gear 3", "Gear 4", "Gear 5" };
            for (int i = 0; i < gearNames.Length; i++)
            {
                // Gear rows always use button-or-position mode. The "Position" capture sets
                // PositionPattern on top of this.
                profile.Gears[i].IsButton = true;
                AxisRow row = CreateRow(gearNames[i], profile.Gears[i], false, true);
                gearRows.Add(row);
                gears.Controls.Add((Control)row.Live.Tag);
            }
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
            Button save = new Button { Text = "Save profile", AutoSize = true };
            save.Click += (s, e) => SaveProfile();
            actions.Controls.Add(enabled);
            actions.Controls.Add(save);
            actions.Controls.Add(new Label { Text = "Input releases when the game loses focus.", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
            panel.Controls.Add(actions);
            panel.Controls.Add(status);
            panel.Controls.Add(gameStatus);
            panel.Controls.Add(buttons);
            // The value is set before the handler is attached, so loading the form does not write
            // the profile again.
            enabled.Checked = profile.EnableInput;
            enabled.CheckedChanged += (s, e) => { profile.EnableInput = enabled.Checked; SaveProfile(); };
            // Fills every device and axis list from the loaded bindings while loading is true.
            // Only after that do user edits start saving.
            RefreshChoices();
            RefreshForceFeedbackChoices(true);
            timer.Tick += (s, e) => TickInput();
            timer.Start();
            // The timer stops first so that no tick can write live input after the neutral line. A
            // neutral line is then written, and the profile is saved last.
            FormClosing += (s, e) =>
            {
                timer.Stop();
                forceOutput.Dispose();
                try { Bridge.Write(Path.Combine(root, "ffb-device-status.txt"), DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + " output stopped: setup closed\n"); } catch { }
                WriteNeutral();
                SaveProfile();
            };
        }

        /// <summary>
        /// Accepts only profiles whose Version is 2–4 and whose All array contains no null entries.
        /// Any read, parse or validation failure falls back to a default Profile.
        /// </summary>
        private Profile LoadProfile()
        {
            string path = Path.Combine(root, "profile.json");
            if (!File.Exists(path)) return new Profile();
            try
            {
                using (FileStream input = File.OpenRead(path))
                {
                    Profile loaded = (Profile)new DataContractJsonSerializer(typeof(Profile)).ReadObject(input);
                    // A missing or null entry in All would break the row building in the
                    // constructor, so such a profile is rejected like an unknown version.
                    if (loaded.Version < 2 || loaded.Version > 4 || loaded.All.Any(x => x == null)) throw new Exception("Unsupported profile");
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Profile could not be loaded: " + ex.Message + "\nIt will be preserved; new settings start unbound.");
                // Keeps the rejected file under a name with a local timestamp (yyyyMMddHHmmss),
                // overwriting any copy with the same name. The next SaveProfile then replaces
                // profile.json with defaults.
                File.Copy(path, path + ".invalid-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
                return new Profile();
            }
        }

        /// <summary>
        /// Serializes the whole profile into memory first, then hands the complete JSON text to
        /// Bridge.Write. A failure only shows in the status label.
        /// </summary>
        private void SaveProfile()
        {
            try
            {
                using (MemoryStream output = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(Profile)).WriteObject(output, profile);
                    Bridge.Write(Path.Combine(root, "profile.json"), Encoding.UTF8.GetString(output.ToArray()));
                }
            }
            catch (Exception ex) { status.Text = "Save failed: " + ex.Message; }
        }

        /// <summary>
        /// Builds one binding row. Steering rows get left, center and right reads. Axis rows get
        /// released and pressed reads, auto calibration, invert and deadzone. Engine, gear
        /// (buttonOnly) and action (actionOnly) rows take an early branch with capture and clear
        /// buttons.
        /// </summary>
        private AxisRow CreateRow(string name, Binding binding, bool steering, bool buttonOnly = false, bool actionOnly = false)
        {
            AxisRow row = new AxisRow
            {
                Name = name,
                Binding = binding,
                Steering = steering,
                DeviceBox = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList },
                AxisBox = new ComboBox { Width = 60, DropDownStyle = ComboBoxStyle.DropDownList },
                Live = new Label { AutoSize = true }
            };
            GroupBox group = new GroupBox { Text = name, Width = 1030, Height = 125, Margin = new Padding(0, 4, 0, 8) };
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 0, 0) };
            group.Controls.Add(panel);
            row.Live.MaximumSize = new Size(990, 0);
            row.Live.Margin = new Padding(4, 8, 4, 4);
            panel.Controls.Add(row.DeviceBox);
            if (!steering)
            {
                // The second entry says "Position" for gear rows and "Button" for the rest. Either
                // way, index 1 means IsButton.
                ComboBox kind = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
                kind.Items.AddRange(new object[] { "Axis", buttonOnly ? "Position" : "Button" });
                kind.SelectedIndex = binding.IsButton ? 1 : 0;
                // The mode is fixed for the engine, gear and action rows. Only the optional axis
                // rows can switch between axis and button.
                if (binding == profile.Engine || buttonOnly || actionOnly) kind.Enabled = false;
                kind.SelectedIndexChanged += (s, e) =>
                {
                    // Changing the mode resets the index to 0, clears the calibration, and
                    // rebuilds the index list. The list then shows button numbers or axis numbers
                    // to match the new mode.
                    binding.IsButton = kind.SelectedIndex == 1;
                    binding.Axis = 0;
                    ClearCalibration(binding);
                    PopulateAxes(row, devices.Resolve(binding.DeviceKey));
                    SaveProfile();
                };
                panel.Controls.Add(kind);
            }
            panel.Controls.Add(row.AxisBox);
            row.DeviceBox.SelectedIndexChanged += (s, e) =>
            {
                if (loading) return;
                Device d = row.DeviceBox.SelectedItem as Device;
                string newKey = d == null ? "" : d.Key;
                // Calibration and any position pattern are dropped only when the device really
                // changes. Picking the same device again keeps them.
                if (binding.DeviceKey != newKey) { ClearCalibration(binding); binding.PositionPattern = false; }
                binding.DeviceKey = newKey;
                PopulateAxes(row, d);
                SaveProfile();
            };
            row.AxisBox.SelectedIndexChanged += (s, e) =>
            {
                if (loading) return;
                // Same rule for the axis index: a different index makes the old calibration range
                // meaningless.
                if (binding.Axis != row.AxisBox.SelectedIndex) { ClearCalibration(binding); binding.PositionPattern = false; }
                binding.Axis = row.AxisBox.SelectedIndex;
                SaveProfile();
            };
            // The early branch for button rows. These rows have no read buttons and no gauge, so
            // row.Gauge stays null. TickInput checks for that null.
            if (binding == profile.Engine || buttonOnly || actionOnly)
            {
                group.Height = buttonOnly ? 105 : 100;
                group.Margin = new Padding(0, 3, 0, 4);
                // Gear rows hide the index list because their match comes from a captured pattern,
                // not from a single index.
                row.AxisBox.Visible = !buttonOnly;
                Button capture = new Button { Text = buttonOnly ? "Capture position (3s)" : "Bind (10s)", AutoSize = true };
                capture.Click += (s, e) => { if (buttonOnly) StartPositionCapture(row); else StartButtonCapture(row); };
                panel.Controls.Add(capture);
                Button clear = new Button { Text = "Clear", AutoSize = true };
                // Clearing only empties DeviceKey. RefreshChoices then shows "Unassigned". Axis
                // and any pattern data stay in the profile.
                clear.Click += (s, e) => { binding.DeviceKey = ""; RefreshChoices(); SaveProfile(); };
                panel.Controls.Add(clear);
                Label desc = new Label { Text = buttonOnly ? "Hold gear still during capture." : actionOnly ? "Bind a button for this driving action." : "One press toggles the RV engine.", AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
                panel.Controls.Add(desc); panel.SetFlowBreak(desc, true);
                panel.Controls.Add(row.Live);
                row.Live.Tag = group;
                return row;
            }

            // For steering, click index 0 stores Minimum, 1 stores Center and 2 stores Maximum.
            // For pedals, 0 stores the released value and 1 the pressed value.
            string[] labels = steering ? new[] { "Read left", "Read center", "Read right" } : new[] { "Read released", "Read pressed" };
            for (int i = 0; i < labels.Length; i++)
            {
                // A copy is taken because the for-loop variable is shared by every iteration.
                // Without it, each lambda would see the final value of i.
                int capture = i;
                Button read = new Button { Text = labels[i], AutoSize = true };
                read.Click += (s, e) =>
                {
                    if (!row.Raw.HasValue) { status.Text = "Select a connected device and axis first."; return; }
                    // Uses the Raw value that TickInput sampled most recently. For example,
                    // clicking "Read pressed" on a brake showing Raw -32768 stores Maximum =
                    // -32768 and sets LastCaptured.
                    if (capture == 0) { binding.Minimum = row.Raw.Value; binding.FirstCaptured = true; }
                    else if (steering && capture == 1) { binding.Center = row.Raw.Value; binding.CenterCaptured = true; }
                    else { binding.Maximum = row.Raw.Value; binding.LastCaptured = true; }
                    SaveProfile();
                };
                panel.Controls.Add(read);
            }
            Button auto = new Button { Text = "Auto calibrate (8s)", AutoSize = true };
            auto.Click += (s, e) => StartCapture(row);
            panel.Controls.Add(auto);
            CheckBox invert = new CheckBox { Text = "Invert", Checked = binding.Invert, AutoSize = true };
            invert.CheckedChanged += (s, e) => { binding.Invert = invert.Checked; SaveProfile(); };
            panel.Controls.Add(invert);
            panel.SetFlowBreak(invert, true);
            panel.Controls.Add(new Label { Text = "Deadzone %", AutoSize = true });
            // Deadzone is stored as a fraction and shown as a percentage. NaN shows as 2, 0.05
            // shows as 5, and 0.6 is clamped to 40.
            NumericUpDown deadzone = new NumericUpDown { Minimum = 0, Maximum = 40, Width = 55, Value = (decimal)(double.IsNaN(binding.Deadzone) ? 2 : Math.Max(0, Math.Min(40, binding.Deadzone * 100))) };
            deadzone.ValueChanged += (s, e) => { binding.Deadzone = (double)deadzone.Value / 100.0; SaveProfile(); };
            panel.Controls.Add(deadzone);
            panel.Controls.Add(row.Live);
            panel.SetFlowBreak(row.Live, true);
            row.Gauge = new ProgressBar { Minimum = 0, Maximum = 1000, Width = 960, Height = 14, Margin = new Padding(4, 2, 4, 0) };
            panel.Controls.Add(row.Gauge);
            row.Live.Tag = group;
            return row;
        }

        /// <summary>
        /// Only the captured flags are reset. Minimum, Center and Maximum keep their old numbers
        /// until they are read again.
        /// </summary>
        private static void ClearCalibration(Binding b) { b.FirstCaptured = b.CenterCaptured = b.LastCaptured = false; }

        /// <summary>
        /// Auto-calibration snapshot: Start holds the axis values at the click, and Low and High
        /// hold the running extremes of each axis. Clock starts when the object is made, so the 8 s
        /// window counts from StartCapture.
        /// </summary>
        private sealed class CaptureState
        {
            public AxisRow Row;
            public string DeviceKey;
            public int[] Start;
            public int[] Low;
            public int[] High;
            public readonly Stopwatch Clock = Stopwatch.StartNew();
        }

        /// <summary>
        /// Gear capture state. Low, High, Buttons and Hats stay null until the first sample after
        /// the 2 s settle time. Stable marks the moment the current button and hat set was first
        /// seen.
        /// </summary>
        private sealed class PositionCapture
        {
            public AxisRow Row;
            public string Key;
            public DateTime Start;
            public DateTime Stable;
            public int[] Low;
            public int[] High;
            public int[] Buttons;
            public int[] Hats;
        }

        /// <summary>
        /// Refuses button bindings, devices that are not connected, and devices with no axes.
        /// Otherwise it records a snapshot for UpdateCapture to widen over the following 8 s.
        /// </summary>
        private void StartCapture(AxisRow row)
        {
            Device device = devices.Resolve(row.Binding.DeviceKey);
            if (device == null || device.Axes == 0 || row.Binding.IsButton) { status.Text = "Auto calibration is for axes. Button mappings need no calibration."; return; }
            // Refreshes the SDL state first, so the start snapshot shows the control as it is now
            // rather than on the last tick.
            devices.Update();
            int[] start = Axes(device);
            capture = new CaptureState { Row = row, DeviceKey = device.Key, Start = start, Low = (int[])start.Clone(), High = (int[])start.Clone() };
        }

        /// <summary>
        /// Runs every tick while a calibration is active. It widens the per-axis Low and High
        /// values, and after 8 s picks an axis and writes the calibration into the binding.
        /// </summary>
        private void UpdateCapture()
        {
            if (capture == null) return;
            CaptureState state = capture;
            Device device = devices.Resolve(state.DeviceKey);
            // Stops if the device disconnects or the user picks another device for this row during
            // the sweep.
            if (device == null || state.Row.Binding.DeviceKey != state.DeviceKey) { capture = null; status.Text = "Calibration cancelled: device changed."; return; }
            for (int i = 0; i < device.Axes; i++)
            {
                int value = SDL.SDL_JoystickGetAxis(device.Handle, i);
                state.Low[i] = Math.Min(state.Low[i], value);
                state.High[i] = Math.Max(state.High[i], value);
            }
            // Sampling goes on until 8000 ms. The result is computed on the first tick past that
            // point.
            if (state.Clock.ElapsedMilliseconds < 8000) return;
            capture = null;
            // Calibration.ChooseAxis picks the axis that moved. A negative result means no
            // suitable axis, and the binding is left unchanged.
            int axis = Calibration.ChooseAxis(state.Low, state.High, state.Start, state.Row.Steering);
            string trace = string.Join("\n", Enumerable.Range(0, state.Low.Length).Select(i => "Axis " + i + ": start=" + state.Start[i] + " min=" + state.Low[i] + " max=" + state.High[i]));
            File.WriteAllText(Path.Combine(root, "last-calibration.txt"), state.Row.Name + "\n" + trace + "\nSelected=" + axis);
            Binding binding = state.Row.Binding;
            if (axis < 0)
            {
                Notify(state.Row.Steering ? "Steering calibration: start CENTERED, then sweep BOTH directions. No suitable axis moved on both sides of center." : "No clear movement detected. Fully press and release only this pedal.");
                return;
            }
            binding.Axis = axis;
            // Center is always the start value. For steering, the wheel is expected to begin
            // centered.
            binding.Center = state.Start[axis];
            if (state.Row.Steering)
            {
                binding.Minimum = state.Low[axis];
                binding.Maximum = state.High[axis];
                binding.CenterCaptured = true;
            }
            else
            {
                // A pedal starts released, so the start value is Minimum and Maximum is whichever
                // extreme lies farther from it. Start -32768, low -32768, high 32767 gives 65535 >
                // 0, so Maximum = 32767. Start 32000, low -30000, high 32100 gives 100 < 62000, so
                // Maximum = -30000 and the pedal is inverted.
                binding.Minimum = state.Start[axis];
                binding.Maximum = Math.Abs(state.High[axis] - binding.Minimum) > Math.Abs(state.Low[axis] - binding.Minimum) ? state.High[axis] : state.Low[axis];
            }
            binding.FirstCaptured = binding.LastCaptured = true;
            PopulateAxes(state.Row, device);
            SaveProfile();
            Notify(state.Row.Name + " calibrated on axis " + axis + ". Enable driving input when ready.");
        }

        /// <summary>
        /// The notice replaces the status text for 8 s. A calibration countdown and the
        /// write-failure message still take priority in TickInput.
        /// </summary>
        private void Notify(string text) { notice = text; noticeUntil = DateTime.UtcNow.AddSeconds(8); }

        /// <summary>
        /// Records every button already held on every device. UpdateButtonCapture then binds the
        /// first button that goes down without being in that set.
        /// </summary>
        private void StartButtonCapture(AxisRow row)
        {
            buttonCapture = row;
            buttonDeadline = DateTime.UtcNow.AddSeconds(10);
            buttonBaseline.Clear();
            foreach (Device device in devices.Items)
                for (int i = 0; i < device.Buttons; i++) if (SDL.SDL_JoystickGetButton(device.Handle, i) != 0) buttonBaseline.Add(device.Key + "#" + i);
            row.Live.Text = "LISTENING: release the current position, then engage " + row.Name;
        }

        private int[] DownButtons(Device d)
        {
            return Enumerable.Range(0, d.Buttons).Where(i => SDL.SDL_JoystickGetButton(d.Handle, i) != 0).ToArray();
        }

        private int[] Axes(Device d) { return Enumerable.Range(0, d.Axes).Select(i => (int)SDL.SDL_JoystickGetAxis(d.Handle, i)).ToArray(); }

        private int[] Hats(Device d) { return Enumerable.Range(0, d.Hats).Select(i => (int)SDL.SDL_JoystickGetHat(d.Handle, i)).ToArray(); }

        /// <summary>
        /// Starts a timed gear capture. UpdatePositionCapture does all the sampling, and the
        /// existing pattern is only replaced if the capture succeeds.
        /// </summary>
        private void StartPositionCapture(AxisRow row)
        {
            Device d = devices.Resolve(row.Binding.DeviceKey);
            if (d == null) { row.Live.Text = "Select the shifter device first."; gearCaptureStatus.Text = row.Name + ": select a shifter device first."; return; }
            positionCapture = new PositionCapture { Row = row, Key = d.Key, Start = DateTime.UtcNow, Stable = DateTime.UtcNow };
            gearCaptureProgress.Value = 0;
            gearCaptureStatus.Text = "CAPTURING " + row.Name + " — hold that position. Reading axes, POV hats and buttons.";
        }

        /// <summary>
        /// The first 2 s are ignored while the lever settles. After that, sampling continues until
        /// buttons and hats have stayed the same and every axis has stayed within a spread of 64
        /// for 600 ms. The capture is abandoned after 10 s.
        /// </summary>
        private void UpdatePositionCapture()
        {
            if (positionCapture == null) return;
            PositionCapture c = positionCapture;
            Device d = devices.Resolve(c.Key);
            if (d == null || c.Row.Binding.DeviceKey != c.Key) { gearCaptureStatus.Text = "CANCELLED: device changed. Old pattern kept."; positionCapture = null; return; }
            if ((DateTime.UtcNow - c.Start).TotalSeconds > 10) { gearCaptureStatus.Text = "TIMED OUT: signals did not settle. Old pattern kept."; positionCapture = null; return; }
            // The bar fills at 1 unit per 3 ms and is capped at 950. At 2 s it shows 666. It
            // reaches 1000 only when a pattern is saved.
            gearCaptureProgress.Value = Math.Min(950, (int)((DateTime.UtcNow - c.Start).TotalMilliseconds / 3.0));
            if ((DateTime.UtcNow - c.Start).TotalSeconds < 2) { c.Row.Live.Text = "HOLD " + c.Row.Name + " — capturing full position in a moment..."; return; }
            int[] axes = Axes(d), buttons = DownButtons(d), hats = Hats(d);
            // The window restarts on the first sample and again whenever the set of pressed
            // buttons or hats changes. Restarting resets the axis ranges and the Stable time.
            if (c.Low == null || !c.Buttons.SequenceEqual(buttons) || !c.Hats.SequenceEqual(hats)) { c.Low = (int[])axes.Clone(); c.High = (int[])axes.Clone(); c.Buttons = buttons; c.Hats = hats; c.Stable = DateTime.UtcNow; }
            for (int i = 0; i < axes.Length; i++) { c.Low[i] = Math.Min(c.Low[i], axes[i]); c.High[i] = Math.Max(c.High[i], axes[i]); }
            // An axis that drifts more than 64 raw units sets Low to null. The next tick then
            // restarts the window through the check above.
            if (Enumerable.Range(0, axes.Length).Any(i => c.High[i] - c.Low[i] > 64)) { c.Low = null; return; }
            c.Row.Live.Text = "HOLD " + c.Row.Name + " | axes=" + string.Join(",", axes) + " buttons=" + string.Join(",", buttons);
            // The pattern is saved only after 600 ms without a restart.
            if ((DateTime.UtcNow - c.Stable).TotalMilliseconds < 600) return;
            Binding b = c.Row.Binding;
            // Each axis is stored as its midpoint, with a tolerance of three times the observed
            // spread and at least 4. For example, low 100 and high 110 give center 105 and
            // tolerance 30. A spread of 0 gives tolerance 4.
            b.PatternAxes = Enumerable.Range(0, axes.Length).Select(i => (c.Low[i] + c.High[i]) / 2).ToArray();
            b.PatternTolerance = Enumerable.Range(0, axes.Length).Select(i => Math.Max(4, (c.High[i] - c.Low[i]) * 3)).ToArray();
            b.PatternButtons = buttons;
            b.PatternHats = hats;
            b.PositionPattern = true;
            positionCapture = null;
            gearCaptureProgress.Value = 1000;
            gearCaptureStatus.Text = "SAVED " + c.Row.Name + " | axes=[" + string.Join(",", b.PatternAxes) + "] POV=[" + string.Join(",", hats) + "] buttons=[" + string.Join(",", buttons) + "]";
            SaveProfile();
            Notify(gearCaptureStatus.Text);
        }

        /// <summary>
        /// Each tick checks for buttons newly pressed since listening began. The first such button
        /// on any device becomes the binding: its device key, its index in Axis, and IsButton set.
        /// </summary>
        private void UpdateButtonCapture()
        {
            if (buttonCapture == null) return;
            if (DateTime.UtcNow >= buttonDeadline) { buttonCapture.Live.Text = "Binding timed out; old mapping kept."; buttonCapture = null; return; }
            foreach (Device device in devices.Items)
                for (int i = 0; i < device.Buttons; i++)
                {
                    string key = device.Key + "#" + i;
                    bool down = SDL.SDL_JoystickGetButton(device.Handle, i) != 0;
                    // A baseline button that is released drops out of the set. Pressing it again
                    // then counts as a new press, which lets the current lever position be reused
                    // after a release.
                    if (!down) buttonBaseline.Remove(key);
                    else if (!buttonBaseline.Contains(key))
                    {
                        buttonCapture.Binding.DeviceKey = device.Key;
                        buttonCapture.Binding.Axis = i;
                        buttonCapture.Binding.IsButton = true;
                        buttonCapture.Live.Text = "Bound to " + device.Name + ", button " + i;
                        buttonCapture = null;
                        RefreshChoices();
                        SaveProfile();
                        return;
                    }
                }
        }

        /// <summary>
        /// Returns the index in gearRows of the one engaged gear. It returns 2 (Neutral) when none
        /// is engaged and there is no warning. It returns -99, which TickInput treats as no gear,
        /// when nothing is assigned, a device is missing, or the result is ambiguous.
        /// </summary>
        private int ReadGear(out string warning)
        {
            warning = "";
            var assigned = gearRows.Where(r => !string.IsNullOrEmpty(r.Binding.DeviceKey)).ToList();
            // With no gear rows assigned, ReadGear returns -99, so the gear result alone does not
            // make TickInput count any control as usable.
            if (assigned.Count == 0) return -99;
            List<int> activeGears = new List<int>();
            for (int i = 0; i < gearRows.Count; i++)
            {
                AxisRow row = gearRows[i];
                Binding b = row.Binding;
                if (string.IsNullOrEmpty(b.DeviceKey)) { row.Live.Text = "Unassigned"; continue; }
                Device d = devices.Resolve(b.DeviceKey);
                // A single missing shifter device stops the whole evaluation, because the
                // remaining gears cannot be judged reliably.
                if (d == null) { warning = "Gear device missing"; row.Live.Text = warning; return -99; }
                bool active;
                if (b.PositionPattern)
                {
                    // Collects every button used by any saved pattern on the same device and
                    // passes that set to GearPattern.Matches along with the live axes, buttons and
                    // hats.
                    int[] known = gearRows.Select(r => r.Binding).Where(x => x.DeviceKey == b.DeviceKey && x.PositionPattern && x.PatternButtons != null).SelectMany(x => x.PatternButtons).Distinct().ToArray();
                    active = GearPattern.Matches(b, Axes(d), DownButtons(d), known, Hats(d));
                    row.Live.Text = (active ? "ENGAGED" : "Saved position") + " | axes=[" + string.Join(",", b.PatternAxes ?? new int[0]) + "] POV=[" + string.Join(",", b.PatternHats ?? new int[0]) + "] buttons=[" + string.Join(",", b.PatternButtons ?? new int[0]) + "]";
                    if (d.Hats > 0 && b.PatternHats == null) row.Live.Text = "Position predates POV support — missing POV data";
                }
                else if (b.Axis >= 0 && b.Axis < d.Buttons)
                {
                    // For bindings that use a plain button, two rows that map the same button on
                    // the same device are never reported as engaged. Only a warning is raised, and
                    // only while that shared button is held.
                    bool shared = gearRows.Any(r => r != row && !r.Binding.PositionPattern && r.Binding.DeviceKey == b.DeviceKey && r.Binding.Axis == b.Axis);
                    active = !shared && SDL.SDL_JoystickGetButton(d.Handle, b.Axis) != 0;
                    row.Live.Text = shared ? "Shared button-only mapping: capture full position" : "Legacy button " + b.Axis + (active ? " ENGAGED" : "");
                    if (shared && SDL.SDL_JoystickGetButton(d.Handle, b.Axis) != 0) warning = "Shared shifter buttons need full position patterns";
                }
                else { row.Live.Text = "Capture a position"; continue; }
                if (active) activeGears.Add(i);
                row.Live.ForeColor = active ? Color.DarkGreen : (b.PositionPattern ? Color.DarkSlateGray : Color.DarkOrange);
            }
            // Two engaged rows withhold the gear command rather than choosing one of them.
            if (activeGears.Count > 1) { warning = "Multiple gear buttons active — gear command withheld"; return -99; }
            if (activeGears.Count != 1) return warning.Length > 0 ? -99 : 2;
            return activeGears[0];
        }

        /// <summary>
        /// Reads text files that the game side writes. A failed read keeps the last gameText, and
        /// the actions part is appended only when its file can be read.
        /// </summary>
        private void ReadGameStatus()
        {
            string path = Path.Combine(root, "game-status.txt");
            try
            {
                // Opening with shared read/write/delete access lets the writer replace the file
                // while this form reads it.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) gameText = reader.ReadToEnd();
            }
            catch (IOException) { }
            gameStatus.Text = "Game: " + gameText;
            try
            {
                string actionPath = Path.Combine(root, "action-status.txt");
                using (FileStream stream = new FileStream(actionPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) gameStatus.Text += " | Actions: " + reader.ReadToEnd();
            }
            catch (IOException) { }
            gearGameStatus.Text = gameStatus.Text;
        }

        /// <summary>
        /// Fills a row's index list with button numbers for button bindings and axis numbers
        /// otherwise. The stored index is selected only if it fits the list.
        /// </summary>
        private void PopulateAxes(AxisRow row, Device d)
        {
            // The previous flag value is restored instead of setting false, so a call from inside
            // RefreshChoices does not end that method's guard early.
            bool wasLoading = loading;
            loading = true;
            row.AxisBox.Items.Clear();
            int count = d == null ? 0 : row.Binding.IsButton ? d.Buttons : d.Axes;
            for (int i = 0; i < count; i++) row.AxisBox.Items.Add(i);
            // An index that is out of range, for example 7 on a device with 4 axes, shows no
            // selection but keeps Binding.Axis as it is.
            row.AxisBox.SelectedIndex = row.Binding.Axis >= 0 && row.Binding.Axis < count ? row.Binding.Axis : -1;
            loading = wasLoading;
        }

        /// <summary>
        /// Rebuilds the device list of every row from the current SDL devices and reselects each
        /// binding's device. A binding whose device is not resolved shows "Unassigned" but keeps
        /// its DeviceKey.
        /// </summary>
        private void RefreshChoices()
        {
            loading = true;
            foreach (AxisRow row in rows.Concat(gearRows).Concat(actionRows))
            {
                row.DeviceBox.Items.Clear();
                row.DeviceBox.Items.Add("Unassigned");
                foreach (Device d in devices.Items) row.DeviceBox.Items.Add(d);
                Device resolved = devices.Resolve(row.Binding.DeviceKey);
                row.DeviceBox.SelectedItem = resolved == null ? (object)"Unassigned" : resolved;
                PopulateAxes(row, resolved);
            }
            loading = false;
        }

        /// <summary>
        /// Lists DirectInput force-feedback devices and reselects the saved GUID. A single device
        /// is selected on its own only when nothing is saved and autoSelectSingle is true. If the
        /// scan throws, the old list is left unchanged.
        /// </summary>
        private void RefreshForceFeedbackChoices(bool autoSelectSingle)
        {
            string saved = profile.ForceFeedbackDeviceInstance ?? "";
            try { forceFeedbackDevices = DirectInputProbe.EnumerateForceFeedbackDevices(); }
            catch (Exception ex) { forceFeedbackStatus.Text = "DirectInput device scan failed: " + ex.Message; return; }
            // Keeps the SelectedIndexChanged handler from overwriting the saved GUID while the
            // list is filled.
            loadingForceFeedbackDevices = true;
            forceFeedbackDevice.Items.Clear();
            foreach (ForceFeedbackDevice d in forceFeedbackDevices) forceFeedbackDevice.Items.Add(d);
            ForceFeedbackDevice selected = forceFeedbackDevices.FirstOrDefault(d => d.InstanceGuid.ToString("D").Equals(saved, StringComparison.OrdinalIgnoreCase));
            // If the saved GUID is not present, the list shows no selection, but the profile keeps
            // that GUID.
            if (selected != null) forceFeedbackDevice.SelectedItem = selected;
            else if (string.IsNullOrEmpty(saved) && autoSelectSingle && forceFeedbackDevices.Count == 1) { selected = forceFeedbackDevices[0]; forceFeedbackDevice.SelectedItem = selected; }
            else forceFeedbackDevice.SelectedIndex = -1;
            loadingForceFeedbackDevices = false;
            // Saves only when an auto-selected device differs from the stored value. A matching
            // reselection does not save.
            if (selected != null && !selected.InstanceGuid.ToString("D").Equals(saved, StringComparison.OrdinalIgnoreCase)) { profile.ForceFeedbackDeviceInstance = selected.InstanceGuid.ToString("D"); SaveProfile(); }
            if (forceFeedbackDevices.Count == 0) forceFeedbackStatus.Text = "No DirectInput constant-force devices found. Connect the wheel and refresh.";
            else if (selected == null) forceFeedbackStatus.Text = "Select the wheel base that should receive force.";
        }

        /// <summary>
        /// One cycle per timer tick. It does the once-a-second device refresh, advances the
        /// captures, samples the rows, actions and gear, and gates input on focus. It also drives
        /// force output and writes the input line. Any exception unchecks Enable and sends a
        /// neutral line.
        /// </summary>
        private void TickInput()
        {
            try
            {
                // The work done once a second: rescanning devices, reading game status, and
                // publishing live shifter signals for each distinct gear device.
                if (refresh.ElapsedMilliseconds >= 1000)
                {
                    // When Refresh returns true, input is turned off before the lists are rebuilt.
                    // Unchecking raises CheckedChanged, which also stores EnableInput = false in
                    // the profile.
                    if (devices.Refresh())
                    {
                        enabled.Checked = false;
                        RefreshChoices();
                    }
                    ReadGameStatus();
                    gearSignals.Text = string.Join(" | ", gearRows.Select(r => devices.Resolve(r.Binding.DeviceKey)).Where(d => d != null).Distinct().Select(d => d.Name + "\nLIVE axes=[" + string.Join(",", Axes(d)) + "] POV=[" + string.Join(",", Hats(d)) + "] buttons=[" + string.Join(",", DownButtons(d)) + "]"));
                    try { Bridge.Write(Path.Combine(root, "shifter-signals.txt"), gearSignals.Text); } catch (IOException) { }
                    refresh.Restart();
                }
                // One SDL update per tick. The captures, rows and gear reads below then see the
                // same snapshot.
                devices.Update();
                int mask = 0;
                bool criticalAttached = false;
                double[] output = new double[5];
                List<string> warnings = new List<string>();
                bool engineRaw = false;
                // The captures run before the rows are sampled, so a capture that finishes this
                // tick already affects the inputActive check below.
                UpdateCapture();
                UpdateButtonCapture();
                UpdatePositionCapture();

                for (int i = 0; i < rows.Count; i++)
                {
                    AxisRow row = rows[i];
                    Binding b = row.Binding;
                    Device device = devices.Resolve(b.DeviceKey);
                    // Raw is cleared each tick. It stays null when the device is missing or the
                    // index is out of range, and the read buttons in CreateRow rely on that.
                    row.Raw = null;
                    if (device != null && b.Axis >= 0)
                    {
                        int rawLimit = b.IsButton ? device.Buttons : device.Axes;
                        if (b.Axis < rawLimit) row.Raw = b.IsButton ? SDL.SDL_JoystickGetButton(device.Handle, b.Axis) : SDL.SDL_JoystickGetAxis(device.Handle, b.Axis);
                    }
                    bool ready = row.Raw.HasValue && b.Valid(row.Steering);
                    // Steering, throttle and brake warn whenever they are unusable. Every other
                    // row warns only when a device has been assigned to it.
                    if ((i < 3 || !string.IsNullOrEmpty(b.DeviceKey)) && !ready) warnings.Add(row.Name + ": unavailable");
                    // Bits 0–2 mark usable steering, throttle and brake. For example, steering and
                    // brake usable but not throttle gives mask 0b101 = 5.
                    if (i < 3 && ready) mask |= 1 << i;
                    if (i == 5 && ready) criticalAttached = true;
                    row.Value = ready ? b.Normalize(row.Raw.Value, row.Steering) : 0;
                    // Steering output runs from -1 to 1 and is mapped onto 0–1000, so -0.5 fills
                    // 250. Pedals map 0–1 onto 0–1000 directly.
                    if (row.Gauge != null)
                        row.Gauge.Value = Math.Max(0, Math.Min(1000, (int)(1000.0 * (row.Steering ? (row.Value + 1.0) / 2.0 : row.Value))));
                    // Slots 0–4 carry the five axis values. Row 5 counts as pressed only when its
                    // normalized value is above 0.5.
                    if (i < 5) output[i] = row.Value;
                    else engineRaw = ready && row.Value > 0.5;
                    row.Live.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Raw {0} | Output {1:F3} | {2} [{3}, {4}, {5}]",
                        row.Raw.HasValue ? row.Raw.Value.ToString() : "—", row.Value,
                        ready ? (row.Steering && !b.CustomSteering ? "Default SDL range" : (b.IsButton ? "Button mapped" : "Calibrated")) : "Unavailable",
                        b.Minimum, b.Center, b.Maximum);
                }
                // Handbrake and clutch send -1 instead of 0 when unusable. A missing control then
                // differs from a released one.
                if (!rows[3].Raw.HasValue || !profile.Handbrake.Valid(false)) output[3] = -1;
                if (!rows[4].Raw.HasValue || !profile.Clutch.Valid(false)) output[4] = -1;
                string gearWarning;
                int gear = ReadGear(out gearWarning);
                if (gearWarning.Length > 0) warnings.Add(gearWarning);
                int actionMask = 0;
                for (int i = 0; i < actionRows.Count; i++)
                {
                    AxisRow row = actionRows[i];
                    Binding b = row.Binding;
                    Device d = devices.Resolve(b.DeviceKey);
                    // An action needs a connected device and a button index within range. Any
                    // ready action binding marks the setup as usable.
                    bool ready = d != null && b.Axis >= 0 && b.Axis < d.Buttons;
                    bool pressed = ready && SDL.SDL_JoystickGetButton(d.Handle, b.Axis) != 0;
                    if (ready) criticalAttached = true;
                    if (pressed) actionMask |= 1 << i;
                    row.Raw = ready ? (pressed ? 1 : 0) : (int?)null;
                    row.Live.Text = ready ? (pressed ? "PRESSED" : "Ready — button " + b.Axis) : (string.IsNullOrEmpty(b.DeviceKey) ? "Unassigned" : "Device or button unavailable");
                    row.Live.ForeColor = pressed ? Color.DarkGreen : Color.DarkSlateGray;
                }
                // The setup counts as usable if any core axis is ready, the engine or any action
                // button is ready, or the gear read produced a result.
                bool active = mask != 0 || criticalAttached || gear != -99;
                // Input goes live only when it is enabled, something usable exists, no capture is
                // running, and the game window is in front.
                bool inputActive = enabled.Checked && active && capture == null && buttonCapture == null && positionCapture == null && GameFocused();
                double forceTorque = 0;
                bool forceSampleFresh = false;
                try { forceTorque = ForceFeedbackOutput.ReadFreshTorque(Path.Combine(root, "ffb-output.txt"), out forceSampleFresh); } catch { }
                // Torque is forwarded only when the model and output are on, strength is above 0
                // and input is live. Otherwise the freshness flag passed is false. The form's
                // window handle goes to the DirectInput output.
                string forceDeviceStatus = forceOutput.Update(Handle, profile.ForceFeedbackDeviceInstance, profile.ForceFeedbackOutputEnabled && profile.ForceFeedbackEnabled && profile.ForceFeedbackStrength > 0 && inputActive ? forceSampleFresh : false, forceTorque);
                forceFeedbackStatus.Text = !profile.ForceFeedbackEnabled ? "Force feedback model off" : !profile.ForceFeedbackOutputEnabled ? "Model ready; physical output off" : string.IsNullOrEmpty(profile.ForceFeedbackDeviceInstance) ? "Choose a DirectInput force feedback device" : forceDeviceStatus;
                // The status line is logged when the status text changes, and otherwise at most
                // every 250 ms.
                if (forceFeedbackStatus.Text != lastForceStatus || forceStatusRefresh.ElapsedMilliseconds >= 250)
                {
                    string line = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + " output=" + profile.ForceFeedbackOutputEnabled + " model=" + profile.ForceFeedbackEnabled + " strength=" + profile.ForceFeedbackStrength + " focused=" + GameFocused() + " inputActive=" + inputActive + " sampleFresh=" + forceSampleFresh + " torque=" + forceTorque.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + " device=" + profile.ForceFeedbackDeviceInstance + " status=" + forceFeedbackStatus.Text + "\n";
                    try { Bridge.Write(Path.Combine(root, "ffb-device-status.txt"), line); } catch (IOException) { }
                    lastForceStatus = forceFeedbackStatus.Text;
                    forceStatusRefresh.Restart();
                }
                // Edge detection counts a press only on the tick it starts. engineHeld is updated
                // even while input is inactive, so a button already held when input becomes active
                // does not count.
                if (inputActive && engineRaw && !engineHeld) enginePresses++;
                engineHeld = engineRaw;
                for (int i = 0; i < actionRows.Count; i++)
                {
                    bool down = (actionMask & (1 << i)) != 0;
                    if (inputActive && down && !actionWasDown[i]) actionCounts[i]++;
                    actionWasDown[i] = down;
                }
                // The line is still written while inactive, with zeroed axes and a new sequence
                // number, so the receiver sees input released rather than stale values.
                if (!inputActive) System.Array.Clear(output, 0, output.Length);
                // The cockpit angle is computed from the raw steering value even while inactive.
                // For example, VisualPosition 0.5 with 900° gives 0.5 × 450 = 225°.
                double visualDegrees = rows[0].Raw.HasValue ? profile.Steering.VisualPosition(rows[0].Raw.Value) * profile.VisualWheelDegrees / 2.0 : 0;
                try
                {
                    // Clutch-required shifting is sent as true only when a clutch device is also
                    // bound. Action bits are sent only while active, but the counters are always
                    // sent.
                    Bridge.Write(Path.Combine(root, "input.txt"),
                        Bridge.Line(session, ++sequence, inputActive, output, enginePresses, gear, mask, profile.RealisticShifting && !string.IsNullOrEmpty(profile.Clutch.DeviceKey), profile.DrivingFov, inputActive ? actionMask : 0, actionCounts, profile.VisualWheelDegrees, visualDegrees, profile.ForceFeedbackEnabled, profile.ForceFeedbackStrength));
                    writeFailures = 0;
                }
                catch (IOException) { writeFailures++; }
                // Status text in order of priority, highest first: the 20-failure transport
                // message, the calibration countdown, a live notice, then the active, armed, ready
                // or unusable state with warnings.
                status.Text = !active ? "No usable controls — " + string.Join("; ", warnings) : (inputActive ? "Driving input ACTIVE | gear=" + gear : (enabled.Checked ? "Armed — switch to RV There Yet to drive." : "Ready — check Enable driving input."));
                if (active && warnings.Count > 0) status.Text += " | " + string.Join("; ", warnings);
                // The countdown uses whole seconds. At 2.5 s elapsed it shows 8 - 2 = 6s.
                if (capture != null) status.Text = "CALIBRATING: " + (capture.Row.Steering ? "Turn fully left, fully right, then center." : "Fully press and release ONLY this pedal.") + " " + Math.Max(0L, 8 - capture.Clock.ElapsedMilliseconds / 1000) + "s remaining";
                else if (DateTime.UtcNow < noticeUntil) status.Text = notice;
                if (buttonCapture != null) buttonCapture.Live.Text = "LISTENING: engage " + buttonCapture.Name + " (" + Math.Max(0, (int)(buttonDeadline - DateTime.UtcNow).TotalSeconds) + "s)";
                if (positionCapture != null) positionCapture.Row.Live.Text = "CAPTURING " + positionCapture.Row.Name + " — hold position; axes=" + string.Join(",", Axes(devices.Resolve(positionCapture.Key)));
                // Shown after about 20 consecutive failed writes, roughly 320 ms at 16 ms a tick.
                if (writeFailures >= 20) status.Text = "Input transport busy — retrying. The game will release stale input.";
                buttons.Text = "Pressed buttons: " + string.Join(" | ", devices.Items.Select(d => d.Name + ": " + string.Join(",", DownButtons(d))));
            }
            catch (Exception ex)
            {
                // Unchecking also saves EnableInput = false, so the next start begins disarmed.
                enabled.Checked = false;
                WriteNeutral();
                status.Text = "Input stopped: " + ex.Message;
            }
        }

        /// <summary>
        /// Sends an inactive line with zeroed axes, no action bits and no action counters. The
        /// engine press total and session are kept, and sequence is advanced as for any other
        /// write.
        /// </summary>
        private void WriteNeutral()
        {
            try { Bridge.Write(Path.Combine(root, "input.txt"), Bridge.Line(session, ++sequence, false, new double[5], enginePresses, -99, 0, false, 0, 0, null, 900, 0, false, 30)); }
            catch { }
        }
    }
}
