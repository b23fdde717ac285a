/*
 * Hosts the entry point and the force-feedback helpers of the setup tool. Main can run built-in
 * self-tests, print a console report of SDL joysticks, DirectInput capabilities and an HID probe,
 * or take a per-executable named mutex and run the setup form over an open Devices set. A second
 * launch of the same executable brings the first window forward instead. DirectInputProbe calls
 * the DirectInput 8 COM interface through raw vtable slots, creating each device briefly to read
 * its capabilities and constant-force support. ForceFeedbackOutput reads the latest torque sample
 * from a text file and treats anything stale or malformed as no force.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace RVWheel {
static class Program {
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// Hashes the upper-cased full executable path with SHA-256, so copies at different paths run
    /// independently while one copy runs once. The Local prefix scopes the name to the current
    /// session.
    /// </summary>
    static string InstanceMutexName() {
        string path = Path.GetFullPath(Application.ExecutablePath).ToUpperInvariant();
        byte[] bytes = Encoding.UTF8.GetBytes(path);
        using (SHA256 sha = SHA256.Create()) bytes = sha.ComputeHash(bytes);
        return "Local\\RVWheelSetup-" + BitConverter.ToString(bytes).Replace("-", "");
    }

    /// <summary>
    /// Finds another process of the same name whose main module path matches this executable,
    /// ignoring case, and activates its main window. A process whose module cannot be read throws
    /// and is skipped. The search stops at the first match even if that process has no window
    /// handle yet.
    /// </summary>
    static void FocusExistingInstance() {
        string expected = Path.GetFullPath(Application.ExecutablePath);
        foreach (Process p in Process.GetProcessesByName("RVWheelSetup")) {
            try {
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                string actual = Path.GetFullPath(p.MainModule.FileName);
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) continue;
                // Refresh discards cached process data, so MainWindowHandle is read again.
                p.Refresh();
                if (p.MainWindowHandle != IntPtr.Zero) SetForegroundWindow(p.MainWindowHandle);
                return;
            } catch { }
        }
    }

    [STAThread]
    static int Main(string[] args) {
        // A failing self-test check throws, and Main does not catch it.
        if (args.Contains("--self-test")) { Tests.Run(); return 0; }
        // Opens SDL the same way the UI does. Each probe is wrapped separately, so one failing
        // probe still lets the others and the device count print.
        if (args.Contains("--devices")) {
            try {
                using (Devices d = new Devices()) {
                    foreach (Device x in d.Items) {
                        Console.WriteLine(x + "\n  " + x.Key + "\n  SDL force feedback: unavailable");
                    }
                    try {
                        IList<string> dinput = DirectInputProbe.ReadAttachedDevices();
                        Console.WriteLine("DirectInput attached devices:");
                        foreach (string line in dinput) Console.WriteLine("  " + line);
                        if (dinput.Count == 0) Console.WriteLine("  none reported");
                    } catch (Exception ex) {
                        Console.WriteLine("DirectInput capability probe unavailable: " + ex.Message);
                    }
                    try {
                        // The HID probe is given the path of profile.json next to the executable.
                        string profile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profile.json");
                        Console.WriteLine(HidPidProbe.ReadSelectedSteeringDevice(profile));
                    } catch (Exception ex) {
                        Console.WriteLine("HID PID capability probe unavailable: " + ex.Message);
                    }
                    Console.WriteLine("Devices: " + d.Items.Count);
                    return 0;
                }
            } catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        }
        bool created;
        // Requests initial ownership; created is false when another instance of this executable
        // already holds the name.
        using (Mutex instance = new Mutex(true, InstanceMutexName(), out created)) {
            if (!created) {
                FocusExistingInstance();
                return 0;
            }
            try {
                using (var d = new Devices()) {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new SetupForm(d));
                }
                return 0;
            }
            catch (Exception ex) {
                Console.Error.WriteLine(ex);
                // Shows a message box only on a plain launch with no arguments; otherwise the
                // error goes only to standard error.
                if (args.Length == 0) MessageBox.Show(ex.Message, "RV Wheel Support");
                return 1;
            }
        }
    }
}

/// <summary>
/// Self-checks run by --self-test. Each failure throws with a description, and Equal tolerates a
/// difference up to 1e-5.
/// </summary>
static class Tests {
    static void Equal(double expected, double actual) {
        if (Math.Abs(expected - actual) > 0.00001) throw new Exception("Expected " + expected + ", got " + actual);
    }
    public static void Run() {
        // Sets up an asymmetric calibration with 31000 units left of center 1000 and 30000 to the
        // right. Both ends still reach exactly -1 and 1.
        Binding b = new Binding { DeviceKey="test", Minimum=-30000, Center=1000, Maximum=31000, Deadzone=0, FirstCaptured=true, CenterCaptured=true, LastCaptured=true, DefaultSteeringRange=false };
        Equal(-1, b.Normalize(-30000, true)); Equal(0, b.Normalize(1000, true)); Equal(1, b.Normalize(31000, true));
        // A raw value beyond Maximum clamps to 1.
        Equal(1, b.Normalize(32767, true));
        b.Invert = true; Equal(-1, b.Normalize(31000, true)); b.Invert = false;
        // With deadzone 0.1, raw 2000 is 1000/30000 ≈ 0.033, which falls inside the deadzone and
        // gives 0.
        b.Deadzone = 0.1; Equal(0, b.Normalize(2000, true));
        // Swapping Minimum and Maximum reverses the direction while the center stays at 0.
        b.Minimum = 31000; b.Maximum = -30000; b.Deadzone = 0;
        Equal(-1, b.Normalize(31000, true)); Equal(1, b.Normalize(-30000, true)); Equal(0, b.Normalize(1000, true));
        b.Minimum = 32767; b.Maximum = -32768; b.Deadzone = 0;
        Equal(0, b.Normalize(32767, false)); Equal(1, b.Normalize(-32768, false)); Equal(0.5, b.Normalize(0, false));
        // Equal ends fail Valid, so Normalize returns 0 before it would divide by zero.
        b.Maximum = b.Minimum; Equal(0, b.Normalize(0, false));
        if (b.Valid(false)) throw new Exception("Degenerate calibration accepted");
        // A center of 200 lies outside -100..100, so it must fail steering validation.
        b.Minimum = -100; b.Center = 200; b.Maximum = 100;
        if (b.Valid(true)) throw new Exception("Invalid center accepted");
        b.Maximum = 32767; b.Minimum = -32768; b.FirstCaptured = false;
        if (b.Valid(false)) throw new Exception("Uncalibrated binding accepted");
        b.IsButton = true; b.DeviceKey = "test"; Equal(0, b.Normalize(0, false)); Equal(1, b.Normalize(1, false));
        if (b.Valid(true)) throw new Exception("Button steering accepted");
        // A version 1 JSON file with only four controls must come back with clutch, engine, five
        // actions, 900 visual degrees, default force-feedback settings and Version 4.
        using (var old = new MemoryStream(Encoding.UTF8.GetBytes("{\"Version\":1,\"Steering\":{},\"Throttle\":{},\"Brake\":{},\"Handbrake\":{}}"))) {
            var profile = (Profile)new DataContractJsonSerializer(typeof(Profile)).ReadObject(old);
            if (profile.Clutch == null || profile.Engine == null || !profile.Engine.IsButton || profile.Actions == null || profile.Actions.Length != 5 || profile.VisualWheelDegrees != 900 || profile.Version != 4 || profile.ForceFeedbackEnabled || profile.ForceFeedbackStrength != 30 || profile.ForceFeedbackOutputEnabled || !String.IsNullOrEmpty(profile.ForceFeedbackDeviceInstance)) throw new Exception("Existing profile upgrade failed");
        }
        // A uniquely named temp file is written just before each read, so its write time falls
        // inside ReadFreshTorque's 200 ms window.
        string sample = Path.Combine(Path.GetTempPath(), "rvw-ffb-test-" + Guid.NewGuid().ToString("N") + ".txt");
        try {
            File.WriteAllText(sample, "FFB2 abc 7 -0.375000 18.5 0 0\n");
            bool fresh;
            Equal(-0.375, ForceFeedbackOutput.ReadFreshTorque(sample, out fresh));
            if (!fresh) throw new Exception("Fresh force sample rejected");
            File.WriteAllText(sample, "not a force frame\n");
            Equal(0, ForceFeedbackOutput.ReadFreshTorque(sample, out fresh));
            if (fresh) throw new Exception("Malformed force sample accepted");
            File.WriteAllText(sample, "FFB2 abc 7 NaN 18.5 0 0\n");
            Equal(0, ForceFeedbackOutput.ReadFreshTorque(sample, out fresh));
            if (fresh) throw new Exception("Non-finite force sample accepted");
        } finally { try { File.Delete(sample); } catch { } }
        // Pins the marshalled sizes of three interop structs, so any field change that alters
        // their size fails the self-test.
        Equal(80, Marshal.SizeOf(typeof(DirectInputForceFeedback.EffectParameters)));
        Equal(24, Marshal.SizeOf(typeof(DirectInputForceFeedback.DeviceObjectFormat)));
        Equal(32, Marshal.SizeOf(typeof(DirectInputForceFeedback.DeviceDataFormat)));
        // A binding with only a device key uses the default full 16-bit steering range.
        Binding exact = new Binding { DeviceKey="wheel", Deadzone=0 };
        Equal(-1, exact.Normalize(-32768, true)); Equal(0, exact.Normalize(0, true)); Equal(1, exact.Normalize(32767, true));
        // The expected string fixes the wire format: dot decimals, null action counts as five
        // zeros, and strength 30.
        string line = Bridge.Line("abc", 42, true, new double[]{-0.5,0.25,1,0,-1}, 3, 5, 7, false, 0, 0, null, 900, 0, false, 30);
        if (line != "RVW6 abc 42 1 -0.500000 0.250000 1.000000 0.000000 -1.000000 3 5 7 0 0 0 0,0,0,0,0 900 0.000000 0 30\n") throw new Exception("Protocol culture mismatch");
        // With deadzone 0.2, the visual position ignores the deadzone: 16384/32767 ≈ 0.50002,
        // which times half of 900 degrees is about 225 degrees.
        exact.Deadzone=0.2; double position=exact.Normalize(16384,true), visual=exact.VisualPosition(16384), degrees=visual*900/2;
        Equal(0.500015259254738, visual); Equal(225.00686666, degrees); Equal(position, exact.Normalize(16384,true));
        // Calibration must accept 10-bit and 8-bit axes and reject one-sided movement or a 4-unit
        // wobble. A pedal resting at its high end is still accepted.
        if (Calibration.ChooseAxis(new[]{0,10},new[]{1023,11},new[]{512,10},true)!=0) throw new Exception("10-bit steering rejected");
        if (Calibration.ChooseAxis(new[]{0},new[]{255},new[]{128},true)!=0) throw new Exception("8-bit steering rejected");
        if (Calibration.ChooseAxis(new[]{0},new[]{1023},new[]{0},true)!=-1) throw new Exception("One-sided steering accepted");
        if (Calibration.ChooseAxis(new[]{100},new[]{104},new[]{102},true)!=-1) throw new Exception("Noise accepted as steering");
        if (Calibration.ChooseAxis(new[]{0},new[]{255},new[]{255},false)!=0) throw new Exception("Reversed low-resolution pedal rejected");
        // Axes must lie within 4 units and relevant buttons must match exactly. Unrelated button 9
        // is ignored, but a pressed relevant button 8 that the pattern lacks breaks the match.
        Binding pattern=new Binding{PositionPattern=true,PatternAxes=new[]{-32768,-32768},PatternTolerance=new[]{4,4},PatternButtons=new[]{7}};
        if (!GearPattern.Matches(pattern,new[]{-32768,-32768},new[]{7},new[]{7,8},null)) throw new Exception("Position pattern rejected");
        if (GearPattern.Matches(pattern,new[]{0,-32768},new[]{7},new[]{7,8},null)) throw new Exception("Same top-row button merged two gear columns");
        if (GearPattern.Matches(pattern,new[]{-32768,32767},new[]{8},new[]{7,8},null)) throw new Exception("Top/bottom positions merged");
        if (!GearPattern.Matches(pattern,new[]{-32765,-32768},new[]{7,9},new[]{7,8},null)) throw new Exception("Noise or unrelated button broke position recognition");
        if (GearPattern.Matches(pattern,new[]{-32768,-32768},new[]{7,8},new[]{7,8},null)) throw new Exception("Conflicting row signals accepted");
        Binding chords=new Binding{PositionPattern=true,PatternAxes=new[]{0},PatternTolerance=new[]{4},PatternButtons=new[]{0,7}};
        if (GearPattern.Matches(chords,new[]{0},new[]{1,7},new[]{0,1,7},null)) throw new Exception("Different button chords merged");
        // When hats are supplied, the recorded hat values must be identical. This keeps apart
        // positions that share the same axes and buttons.
        Binding denseRow=new Binding{PositionPattern=true,PatternAxes=new[]{0,0},PatternTolerance=new[]{4,4},PatternButtons=new[]{7},PatternHats=new[]{8}};
        if (!GearPattern.Matches(denseRow,new[]{0,0},new[]{7},new[]{7,8},new[]{8})) throw new Exception("POV gear not recognized");
        if (GearPattern.Matches(denseRow,new[]{0,0},new[]{7},new[]{7,8},new[]{2})) throw new Exception("POV columns collapsed into same top row");
        Console.WriteLine("PASS: steering, asymmetric center, clamps, inversion, deadzone, reversed pedals, invalid calibration and wire format.");
    }
}

/// <summary>
/// Describes a DirectInput device that reported force feedback and a constant-force effect.
/// ToString falls back to a fixed label for one product prefix, or to the first eight hex digits of
/// the product GUID, when the name is blank or shorter than three characters. It appends eight hex
/// digits of the instance GUID to tell identical devices apart.
/// </summary>
sealed class ForceFeedbackDevice {
    public Guid InstanceGuid; public Guid ProductGuid; public string Name; public bool ConstantForce; public Guid ForceFeedbackDriver;
    public override string ToString() { string usb=ProductGuid.ToString("N").Substring(0,8).ToUpperInvariant(); string n=Name; if (String.IsNullOrWhiteSpace(n) || n.Length<3) n=usb=="03013416"?"CAMMUS C5 Wheel Base":"DirectInput device "+usb; return n+" ["+InstanceGuid.ToString("N").Substring(0,8)+"]"; }
}

static class DirectInputProbe {
    const uint Version=0x0800, AttachedOnly=1;
    const uint ForceFeedbackFlag=0x00000100;
    const uint ConstantForceEffect=0x00000001;
    static readonly Guid IID_DirectInput8A=new Guid("BF798030-483A-4DA2-AA99-5D64ED369700");
    [StructLayout(LayoutKind.Sequential,Pack=4)]
    struct DeviceCaps { public uint Size,Flags,DeviceType,Axes,Buttons,Povs,ForceFeedbackSamplePeriod,ForceFeedbackMinTimeResolution,FirmwareRevision,HardwareRevision,ForceFeedbackDriverVersion; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int EnumDevicesCallback(IntPtr instance, IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int EnumEffectsFn(IntPtr self, EnumDevicesCallback callback, IntPtr context, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetCapabilitiesFn(IntPtr self, ref DeviceCaps caps);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int CreateDeviceFn(IntPtr self, ref Guid instance, out IntPtr device, IntPtr outer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int EnumDevicesFn(IntPtr self, uint deviceType, EnumDevicesCallback callback, IntPtr context, uint flags);
    [DllImport("dinput8.dll", CallingConvention=CallingConvention.StdCall)]
    static extern int DirectInput8Create(IntPtr instance, uint version, ref Guid iid, out IntPtr directInput, IntPtr outer);
    /// <summary>
    /// Enumerates attached devices and keeps those whose capabilities report force feedback and
    /// that list a constant-force effect. Each device is created only for the query and released in
    /// the callback's finally; the DirectInput object is released after enumeration.
    /// </summary>
    public static List<ForceFeedbackDevice> EnumerateForceFeedbackDevices() {
        var result=new List<ForceFeedbackDevice>();
        IntPtr di=CreateDirectInput();
        try{
            // Reads function pointers from vtable slots of the interface; the delegate types fix
            // the signature expected at each slot.
            var create=(CreateDeviceFn)Marshal.GetDelegateForFunctionPointer(Method(di,3),typeof(CreateDeviceFn));
            var enumDevices=(EnumDevicesFn)Marshal.GetDelegateForFunctionPointer(Method(di,4),typeof(EnumDevicesFn));
            // Every path returns 1, so enumeration continues past devices that fail to open, lack
            // force feedback or throw.
            EnumDevicesCallback callback=delegate(IntPtr instancePtr,IntPtr context){
                IntPtr device=IntPtr.Zero;
                try{
                    // Offsets follow the ANSI DirectInput device-instance record: size at 0,
                    // instance GUID at 4, product GUID at 20, the instance name at 40 and the
                    // force-feedback driver GUID at 560. The ANSI interface is requested, so the
                    // name is read as ANSI.
                    Guid instance=(Guid)Marshal.PtrToStructure(IntPtr.Add(instancePtr,4),typeof(Guid));
                    Guid product=(Guid)Marshal.PtrToStructure(IntPtr.Add(instancePtr,20),typeof(Guid));
                    int open=create(di,ref instance,out device,IntPtr.Zero);
                    if(open<0||device==IntPtr.Zero) return 1;
                    // Size must hold the struct's marshalled size before the capability query.
                    var caps=new DeviceCaps{Size=(uint)Marshal.SizeOf(typeof(DeviceCaps))};
                    var query=(GetCapabilitiesFn)Marshal.GetDelegateForFunctionPointer(Method(device,3),typeof(GetCapabilitiesFn));
                    int qr=query(device,ref caps);
                    if(qr<0||(caps.Flags&ForceFeedbackFlag)==0)return 1;
                    bool constant=false;
                    EnumDevicesCallback effectCallback=delegate(IntPtr effectPtr,IntPtr effectContext){
                        // Only the low byte of the type field is compared, so higher bits in that
                        // field do not prevent a match.
                        uint type=(uint)Marshal.ReadInt32(effectPtr,20);
                        if((type&0xFF)==ConstantForceEffect)constant=true;
                        return 1;
                    };
                    var enumEffects=(EnumEffectsFn)Marshal.GetDelegateForFunctionPointer(Method(device,19),typeof(EnumEffectsFn));
                    // The filter asks only for constant-force effects. Returning 1 from a callback
                    // tells DirectInput to continue.
                    int er=enumEffects(device,effectCallback,IntPtr.Zero,ConstantForceEffect);
                    // Keeps the delegate and its native thunk alive until DirectInput can no
                    // longer call it.
                    GC.KeepAlive(effectCallback);
                    if(er>=0 && constant){
                        string n=Marshal.PtrToStringAnsi(IntPtr.Add(instancePtr,40));
                        // Falls back to the product GUID text when the name is blank.
                        if(String.IsNullOrWhiteSpace(n))n=product.ToString();
                        result.Add(new ForceFeedbackDevice{InstanceGuid=instance,ProductGuid=product,Name=n,ConstantForce=true,ForceFeedbackDriver=(Guid)Marshal.PtrToStructure(IntPtr.Add(instancePtr,560),typeof(Guid))});
                    }
                    return 1;
                }catch{return 1;} finally{ if(device!=IntPtr.Zero)Marshal.Release(device); }
            };
            int hr=enumDevices(di,0,callback,IntPtr.Zero,AttachedOnly); GC.KeepAlive(callback);
            // A failed enumeration throws after the finally has released DirectInput, and devices
            // gathered so far are discarded.
            if(hr<0) throw new InvalidOperationException("DirectInput EnumDevices failed: 0x"+hr.ToString("X8"));
        }finally{ Marshal.Release(di); }
        // Keeps the first entry per instance GUID, in enumeration order.
        return result.GroupBy(d=>d.InstanceGuid).Select(g=>g.First()).ToList();
    }
    /// <summary>
    /// Creates the ANSI DirectInput 8 interface; the caller releases it.
    /// </summary>
    internal static IntPtr CreateDirectInput() {
        IntPtr di=IntPtr.Zero; Guid iid=IID_DirectInput8A;
        int hr=DirectInput8Create(ProcessInstance(),Version,ref iid,out di,IntPtr.Zero);
        if(hr<0||di==IntPtr.Zero) throw new InvalidOperationException("DirectInput8Create failed: 0x"+hr.ToString("X8"));
        return di;
    }
    /// <summary>
    /// Reads the vtable pointer at the start of the COM object, then returns the function pointer
    /// at the given slot, each slot IntPtr.Size bytes wide.
    /// </summary>
    internal static IntPtr Method(IntPtr comObject,int slot) {
        IntPtr vtable=Marshal.ReadIntPtr(comObject);
        return Marshal.ReadIntPtr(vtable,slot*IntPtr.Size);
    }
    /// <summary>
    /// Runs the same enumeration as EnumerateForceFeedbackDevices, but writes one text line for
    /// every attached device instead of filtering. Open failures, failed capability queries and
    /// exceptions become lines too.
    /// </summary>
    public static IList<string> ReadAttachedDevices() {
        List<string> result=new List<string>();
        IntPtr di=CreateDirectInput();
        try{
            var create=(CreateDeviceFn)Marshal.GetDelegateForFunctionPointer(Method(di,3),typeof(CreateDeviceFn));
            var enumDevices=(EnumDevicesFn)Marshal.GetDelegateForFunctionPointer(Method(di,4),typeof(EnumDevicesFn));
            EnumDevicesCallback callback=delegate(IntPtr instancePtr,IntPtr context){
                IntPtr device=IntPtr.Zero;
                try{
                    Guid instance=(Guid)Marshal.PtrToStructure(IntPtr.Add(instancePtr,4),typeof(Guid));
                    Guid product=(Guid)Marshal.PtrToStructure(IntPtr.Add(instancePtr,20),typeof(Guid));
                    int open=create(di,ref instance,out device,IntPtr.Zero);
                    if(open<0||device==IntPtr.Zero){result.Add("Product "+product+" | DirectInput device open failed: 0x"+open.ToString("X8"));return 1;}
                    var caps=new DeviceCaps{Size=(uint)Marshal.SizeOf(typeof(DeviceCaps))};
                    var query=(GetCapabilitiesFn)Marshal.GetDelegateForFunctionPointer(Method(device,3),typeof(GetCapabilitiesFn));
                    int qr=query(device,ref caps);
                    bool ffb=qr>=0 && (caps.Flags&ForceFeedbackFlag)!=0;
                    bool constant=false;
                    EnumDevicesCallback effectCallback=delegate(IntPtr effectPtr,IntPtr effectContext){
                        uint type=(uint)Marshal.ReadInt32(effectPtr,20);
                        if((type&0xFF)==ConstantForceEffect)constant=true;
                        return 1;
                    };
                    var enumEffects=(EnumEffectsFn)Marshal.GetDelegateForFunctionPointer(Method(device,19),typeof(EnumEffectsFn));
                    // The effect query runs even when capabilities report no force feedback, so
                    // the line shows both results separately.
                    int er=enumEffects(device,effectCallback,IntPtr.Zero,ConstantForceEffect);
                    GC.KeepAlive(effectCallback);
                    result.Add("Product "+product+" | instance "+instance+" | DirectInput FFB: "
                        +(ffb?"reported":"not reported")
                        +(qr<0?" (capability query failed: 0x"+qr.ToString("X8")+")":"")
                        +(er<0?" | constant-force effect query failed: 0x"+er.ToString("X8"):" | constant-force effect: "+(constant?"reported":"not reported")));
                    return 1;
                }catch(Exception ex){result.Add("DirectInput device query error: "+ex.GetType().Name+": "+ex.Message);return 1;}
                finally{if(device!=IntPtr.Zero)Marshal.Release(device);}
            };
            int hr=enumDevices(di,0,callback,IntPtr.Zero,AttachedOnly); GC.KeepAlive(callback);
            if(hr<0) throw new InvalidOperationException("DirectInput EnumDevices failed: 0x"+hr.ToString("X8"));
        }finally{ Marshal.Release(di); }
        return result;
    }
    /// <summary>
    /// Passes this assembly's module handle as the instance argument of DirectInput8Create.
    /// </summary>
    static IntPtr ProcessInstance(){ return Marshal.GetHINSTANCE(typeof(DirectInputProbe).Module); }
}

static class ForceFeedbackOutput {
    /// <summary>
    /// Reads the first line of the file and returns its torque clamped to -1..1. fresh is true only
    /// when the file was written within the last 200 ms, the line starts with FFB2 and the fourth
    /// field is a finite number. Every other case returns 0 with fresh false. For example, "FFB2
    /// abc 7 -0.375000 ..." gives -0.375, and 2.5 would clamp to 1.
    /// </summary>
    public static double ReadFreshTorque(string path,out bool fresh) {
        fresh=false;
        if(!File.Exists(path)||(DateTime.UtcNow-File.GetLastWriteTimeUtc(path)).TotalMilliseconds>200)return 0;
        string line;
        // The share flags let the writer keep the file open, replace it or delete it during the
        // read.
        using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
        using(var reader=new StreamReader(stream)) line=reader.ReadLine();
        if(String.IsNullOrWhiteSpace(line))return 0;
        // A null separator array splits on any whitespace, and dropping empty entries keeps
        // repeated spaces from shifting the fields.
        var parts=line.Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
        double value;
        if(parts.Length<4||parts[0]!="FFB2"||!Double.TryParse(parts[3],NumberStyles.Float,CultureInfo.InvariantCulture,out value)||Double.IsNaN(value)||Double.IsInfinity(value))return 0;
        fresh=true;return Math.Max(-1,Math.Min(1,value));
    }
}
}
