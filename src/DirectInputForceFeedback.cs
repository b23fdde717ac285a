using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace RVWheel {
/// <summary>
/// Sends the game's torque to one DirectInput wheel as a constant force on its X axis. The device
/// stays open only while force is wanted, so the wheel is never held while not driving.
/// </summary>
sealed class DirectInputForceFeedback : IDisposable {
    /// <summary>
    /// Hardware output is capped at 30% of DirectInput's nominal maximum for the first tests.
    /// </summary>
    const double Cap=0.30;
    const int NominalMax=10000;
    const uint Exclusive=0x1, Background=0x8, AbsoluteAxes=0x1, AnyAxis=0x3|0x00FFFF00, ObjectOffsets=0x2, Cartesian=0x10, TypeSpecificParameters=0x100, Infinite=0xFFFFFFFF, NoTrigger=0xFFFFFFFF;
    static readonly Guid ConstantForce=new Guid("13541C20-8E33-11D0-9AD0-00A0C9A06E35"), XAxis=new Guid("A36D02E0-C9F3-11CF-BFC7-444553540000");
    [StructLayout(LayoutKind.Sequential)]
    internal struct EffectParameters { public uint Size,Flags,Duration,SamplePeriod,Gain,TriggerButton,TriggerRepeatInterval,AxisCount; public IntPtr Axes,Directions,Envelope; public uint TypeSpecificSize; public IntPtr TypeSpecific; public uint StartDelay; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceObjectFormat { public IntPtr Guid; public uint Offset,Type,Flags; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceDataFormat { public uint Size,ObjectSize,Flags,DataSize,ObjectCount; public IntPtr Objects; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CallFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int SetDataFormatFn(IntPtr self, ref DeviceDataFormat format);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int SetCooperativeLevelFn(IntPtr self, IntPtr window, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CreateEffectFn(IntPtr self, ref Guid effectType, ref EffectParameters parameters, out IntPtr effect, IntPtr outer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int SetParametersFn(IntPtr self, ref EffectParameters parameters, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int StartFn(IntPtr self, uint iterations, uint flags);

    IntPtr device, effect;
    Guid open;
    int sent;

    static T Fn<T>(IntPtr comObject,int slot) where T:Delegate { return (T)Marshal.GetDelegateForFunctionPointer(DirectInputProbe.Method(comObject,slot),typeof(T)); }
    static void Check(string step,int hr) { if(hr<0) throw new InvalidOperationException(step+" failed: 0x"+hr.ToString("X8")); }

    /// <summary>
    /// Called every tick. Returns one line that says whether force is sent and at what level, or
    /// why not.
    /// </summary>
    public string Update(IntPtr window,string deviceInstance,bool active,double torque) {
        Guid wanted;
        if(!active||!Guid.TryParse(deviceInstance??"",out wanted)) { Release(); return active?"No force-feedback device chosen":"Force stopped: input not live or no fresh force sample"; }
        try{
            if(device!=IntPtr.Zero&&wanted!=open) Release();
            if(device==IntPtr.Zero) Open(wanted,window);
            int magnitude=(int)Math.Round(Math.Max(-1,Math.Min(1,torque))*NominalMax*Cap);
            if(magnitude!=sent){ Check("SetParameters",Apply(magnitude,false)); sent=magnitude; }
            return "Sending constant force "+magnitude+" of "+NominalMax+" ("+(100.0*magnitude/NominalMax).ToString("0.0",CultureInfo.InvariantCulture)+"%, capped at 30%)";
        }catch(InvalidOperationException ex){ Release(); return "Force output stopped: "+ex.Message; }
    }

    void Open(Guid instance,IntPtr window) {
        IntPtr di=DirectInputProbe.CreateDirectInput();
        try{ Check("CreateDevice",Fn<DirectInputProbe.CreateDeviceFn>(di,3)(di,ref instance,out device,IntPtr.Zero)); }
        finally{ Marshal.Release(di); }
        open=instance;
        // The DLL does not export the joystick format, so a format holding only the X axis at
        // offset 0 is built here. DirectInput copies it, so the memory is freed at once.
        IntPtr guid=Marshal.AllocHGlobal(16), objects=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DeviceObjectFormat)));
        try{
            Marshal.StructureToPtr(XAxis,guid,false);
            Marshal.StructureToPtr(new DeviceObjectFormat{Guid=guid,Offset=0,Type=AnyAxis},objects,false);
            var format=new DeviceDataFormat{Size=(uint)Marshal.SizeOf(typeof(DeviceDataFormat)),ObjectSize=(uint)Marshal.SizeOf(typeof(DeviceObjectFormat)),Flags=AbsoluteAxes,DataSize=4,ObjectCount=1,Objects=objects};
            Check("SetDataFormat",Fn<SetDataFormatFn>(device,11)(device,ref format));
        }finally{ Marshal.FreeHGlobal(guid); Marshal.FreeHGlobal(objects); }
        Check("SetCooperativeLevel",Fn<SetCooperativeLevelFn>(device,13)(device,window,Exclusive|Background));
        Check("Acquire",Fn<CallFn>(device,7)(device));
        Check("CreateEffect",Apply(0,true));
        sent=0;
        Check("Start",Fn<StartFn>(effect,7)(effect,1,0));
    }

    /// <summary>
    /// Creates the constant-force effect on the X axis, or sets the magnitude of the one that
    /// exists. The constant-force block is a single LONG.
    /// </summary>
    int Apply(int magnitude,bool create) {
        IntPtr block=Marshal.AllocHGlobal(4), axes=Marshal.AllocHGlobal(4), directions=Marshal.AllocHGlobal(4);
        try{
            Marshal.WriteInt32(block,magnitude); Marshal.WriteInt32(axes,0); Marshal.WriteInt32(directions,0);
            var p=new EffectParameters{Size=(uint)Marshal.SizeOf(typeof(EffectParameters)),Flags=ObjectOffsets|Cartesian,Duration=Infinite,Gain=NominalMax,TriggerButton=NoTrigger,AxisCount=1,Axes=axes,Directions=directions,TypeSpecificSize=4,TypeSpecific=block};
            if(!create) return Fn<SetParametersFn>(effect,6)(effect,ref p,TypeSpecificParameters);
            Guid type=ConstantForce;
            return Fn<CreateEffectFn>(device,18)(device,ref type,ref p,out effect,IntPtr.Zero);
        }finally{ Marshal.FreeHGlobal(block); Marshal.FreeHGlobal(axes); Marshal.FreeHGlobal(directions); }
    }

    /// <summary>
    /// Stops the force and releases the effect and the device. Harmless when nothing is open.
    /// </summary>
    void Release() {
        if(effect!=IntPtr.Zero){ Fn<CallFn>(effect,8)(effect); Marshal.Release(effect); effect=IntPtr.Zero; }
        if(device!=IntPtr.Zero){ Fn<CallFn>(device,8)(device); Marshal.Release(device); device=IntPtr.Zero; }
        open=Guid.Empty;
    }

    public void Dispose() { Release(); }
}
}
