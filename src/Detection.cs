/*
 * Holds the per-row UI state of one axis binding, plus two pure helpers used during setup: one
 * matches the current controller pose against a recorded gear position, the other picks which axis
 * moved enough during calibration to be bound.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace RVWheel;
internal sealed class AxisRow
{
    public Binding Binding;
    public bool Steering;
    public string Name;
    public ComboBox DeviceBox,AxisBox;
    public Label Live;
    public ProgressBar Gauge;

    public int? Raw;
    public double Value;
}

internal static class GearPattern
{
    /// <summary>
    /// Fails when any axis is outside its tolerance, any relevant button's pressed state differs
    /// from the recording, or the hats differ. Buttons not in relevant are ignored. A null or empty
    /// hats skips the hat check, and tolerances outside 0..1024 reject the pattern.
    /// </summary>
    public static bool Matches(Binding binding,int[] axes,int[] down,int[] relevant,int[] hats=null)
    {
        if(!binding.PositionPattern || binding.PatternAxes==null || binding.PatternTolerance==null || binding.PatternButtons==null || binding.PatternAxes.Length!=axes.Length || binding.PatternTolerance.Length!=axes.Length)return false;
        for(int i=0;i<axes.Length;i++) if(binding.PatternTolerance[i]<0||binding.PatternTolerance[i]>1024||Math.Abs((long)axes[i]-binding.PatternAxes[i])>binding.PatternTolerance[i])return false;
        foreach(int b in relevant)if(binding.PatternButtons.Contains(b)!=down.Contains(b))return false;
        return hats==null||hats.Length==0||(binding.PatternHats!=null&&binding.PatternHats.SequenceEqual(hats));
    }
}

internal static class Calibration
{
    /// <summary>
    /// Picks the widest axis with a range of at least 64. For steering, the rest value must also
    /// sit at least 8 from each end, so low 0, high 1023, center 0 is refused. Returns -1 when no
    /// axis qualifies.
    /// </summary>
    public static int ChooseAxis(int[] low,int[] high,int[] center,bool steering)
    {
        int best=-1;
        for(int i=0;i<low.Length;i++)
            if(high[i]-low[i]>=64&&(!steering||(center[i]-low[i]>=8&&high[i]-center[i]>=8)) && (best<0||high[i]-low[i]>high[best]-low[best])) best=i;
        return best;
    }
}
