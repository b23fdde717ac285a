/*
 * Defines the saved input profile: per-control bindings with their calibration, and the conversion
 * of raw SDL readings into normalised values. Binding.Valid decides whether a calibration is
 * usable, and Normalize and VisualPosition return 0 when it is not. Profile is read and written
 * through data contracts; the OnDeserializing hooks restore defaults that field initialisers do
 * not supply during deserialisation, and Upgrade repairs older or partial files and stamps them as
 * version 4.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace RVWheel;

[DataContract]
internal sealed class Binding
{
    [DataMember] public string DeviceKey="";
    [DataMember] public int Axis=0, Minimum=-32768, Maximum=32767, Center;
    [DataMember] public bool IsButton, Invert;
    [DataMember] public double Deadzone=.02;
    [DataMember] public bool FirstCaptured, CenterCaptured, LastCaptured, DefaultSteeringRange=true;
    [DataMember] public bool PositionPattern;
    [DataMember] public int[] PatternAxes,PatternTolerance,PatternButtons,PatternHats;
    [OnDeserializing] void Defaults(StreamingContext context){ DefaultSteeringRange = true; }
    /// <summary>
    /// True only when all three points were captured and Center lies strictly between Minimum and
    /// Maximum, in either direction.
    /// </summary>
    public bool CustomSteering => FirstCaptured && CenterCaptured && LastCaptured && ((Minimum<Center && Center<Maximum)||(Minimum>Center && Center>Maximum));
    public bool Valid(bool steering)
    {
        // A button binding is never valid for steering, and its Axis index is limited to 0..511.
        if(IsButton) return !steering && !string.IsNullOrEmpty(DeviceKey) && Axis>=0 && Axis<512;
        // Uncalibrated steering on the default range needs only a device, an axis index below 256
        // and a deadzone up to 0.4.
        if(steering && DefaultSteeringRange && !CustomSteering) return !string.IsNullOrEmpty(DeviceKey)&&Axis>=0&&Axis<256&&Deadzone>=0&&Deadzone<=.4;
        // Otherwise the first and last points are required and both ends must fit a signed 16-bit
        // value. Steering also needs a strictly interior center, and pedals need ends more than
        // 100 apart.
        return !string.IsNullOrEmpty(DeviceKey)&&Axis>=0&&Axis<256&&FirstCaptured&&LastCaptured&&Minimum>=short.MinValue&&Minimum<=short.MaxValue&&Maximum>=short.MinValue&&Maximum<=short.MaxValue&&!double.IsNaN(Deadzone)&&Deadzone>=0&&Deadzone<=.4&&(steering?CenterCaptured&&((Minimum<Center&&Center<Maximum)||(Minimum>Center&&Center>Maximum)):Math.Abs(Maximum-Minimum)>100);
    }
    public double Normalize(int raw,bool steering)
    {
        if(!Valid(steering)) return 0;
        if(IsButton) return raw==0?0:1;
        if(steering)
        {
            // Without a custom calibration, raw spans the full signed 16-bit range. With one, each
            // side of Center scales separately: for Minimum -30000, Center 1000, Maximum 31000,
            // raw 16500 gives 15500/30000 ≈ 0.517. The long product picks the side even when the
            // calibration is reversed.
            double v=!CustomSteering?(raw>=0?raw/32767d:raw/32768d):(((long)(raw-Center)*(Maximum-Center)>=0?(raw-Center)/(double)(Maximum-Center):-(raw-Center)/(double)(Minimum-Center)));
            v=Math.Max(-1,Math.Min(1,v)); if(Invert)v=-v;
            // Removes the deadzone and rescales the rest, so with deadzone 0.2 an input of 0.6
            // becomes 0.4/0.8 = 0.5.
            return Math.Abs(v)<=Deadzone?0:Math.Sign(v)*(Math.Abs(v)-Deadzone)/(1-Deadzone);
        }
        // Pedals map linearly from Minimum to Maximum, clamped to 0..1. A reversed calibration
        // such as Minimum 32767, Maximum -32768 still gives about 0.5 for raw 0.
        double p=Math.Max(0,Math.Min(1,(double)(raw-Minimum)/(Maximum-Minimum))); if(Invert)p=1-p;
        return p<=Deadzone?0:(p-Deadzone)/(1-Deadzone);
    }

    /// <summary>
    /// Same steering mapping as Normalize but without the deadzone, so the on-screen wheel follows
    /// small movements that the output suppresses.
    /// </summary>
    public double VisualPosition(int raw)
    {
        if(!Valid(true)) return 0;
        double v=!CustomSteering?(raw>=0?raw/32767d:raw/32768d):(((long)(raw-Center)*(Maximum-Center)>=0?(raw-Center)/(double)(Maximum-Center):-(raw-Center)/(double)(Minimum-Center)));
        v=Math.Max(-1,Math.Min(1,v)); if(Invert)v=-v;
        return v;
    }
}

internal static class ActionCatalog
{
    public static readonly string[] Names=new[]{
        "Headlights / light cycle","Horn (hold)","Park toggle",
        "Gear up","Gear down"
    };
    /// <summary>
    /// Makes one unbound button binding per action name, in the same order as Names.
    /// </summary>
    public static Binding[] NewBindings()=>Names.Select(n=>new Binding{IsButton=true}).ToArray();
}

[DataContract]
internal sealed class Profile
{
    [DataMember] public int Version=4;
    [DataMember] public Binding Steering=new(),Throttle=new(),Brake=new(),Handbrake=new(),Clutch=new(),Engine=new(){IsButton=true};
    [DataMember] public bool EnableInput=true;
    [DataMember] public Binding[] Gears=NewGears(),Actions=ActionCatalog.NewBindings();
    [DataMember] public int DrivingFov;
    [DataMember] public int VisualWheelDegrees=900;
    [DataMember] public bool RealisticShifting=true;
    [DataMember] public bool ForceFeedbackEnabled;
    [DataMember] public int ForceFeedbackStrength=30;
    [DataMember] public bool ForceFeedbackOutputEnabled;
    [DataMember] public string ForceFeedbackDeviceInstance="";
    public Binding[] All=>new[]{Steering,Throttle,Brake,Handbrake,Clutch};
    static Binding[] NewGears()=>Enumerable.Range(0,8).Select(i=>new Binding{IsButton=true}).ToArray();
    [OnDeserializing] void Defaults(StreamingContext context)
    {
        // Version starts at 0 here, so a file without a Version member is treated by Upgrade as
        // the oldest format.
        Version=0;EnableInput=true;VisualWheelDegrees=900;RealisticShifting=true;ForceFeedbackEnabled=false;ForceFeedbackStrength=30;ForceFeedbackOutputEnabled=false;ForceFeedbackDeviceInstance="";
    }
    [OnDeserialized] void Upgrade(StreamingContext context)
    {
        if(Version<2){ForceFeedbackEnabled=false;ForceFeedbackStrength=30;}
        if(Version<3)ForceFeedbackOutputEnabled=false;
        if(Version<4)ForceFeedbackDeviceInstance="";
        Version=4;
        if(Clutch==null)Clutch=new Binding();
        if(Engine==null)Engine=new Binding{IsButton=true};
        // A gear array that is not exactly eight non-null slots is replaced wholesale, discarding
        // all its bindings.
        if(Gears==null||Gears.Length!=8||Gears.Any(b=>b==null))Gears=NewGears();
        var a=ActionCatalog.NewBindings();
        // Copies saved actions slot by slot onto fresh defaults, so extra entries are dropped and
        // missing or null ones become unbound buttons.
        if(Actions!=null)for(int i=0;i<Math.Min(Actions.Length,a.Length);i++)if(Actions[i]!=null)a[i]=Actions[i];
        Actions=a;
        // A FOV of 0 means unset and is kept; any other value is clamped to 60..150.
        if(DrivingFov!=0)DrivingFov=Math.Max(60,Math.Min(150,DrivingFov));
        ForceFeedbackStrength=Math.Max(0,Math.Min(100,ForceFeedbackStrength));
    }
}
