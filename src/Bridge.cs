/*
 * Builds the single-line RVW6 text frame that carries the wheel state, and writes files through a
 * temporary sibling so a reader of the target path sees either the old contents or the new ones.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace RVWheel;

internal static class Bridge
{
    /// <summary>
    /// Uses the invariant culture so decimals always print with a dot. values needs at least five
    /// entries, steering through clutch, each printed to six decimals. A null actionCounts becomes
    /// one zero per ActionCatalog name. ffbStrength is clamped to 0..100, so 130 goes out as 100.
    /// </summary>
    public static string Line(string session,long sequence,bool active,double[] values,long enginePresses,int gear,int mask,bool clutchRequired=false,int fov=0,int heldActions=0,long[] actionCounts=null,int visualDegrees=900,double visualAngle=0,bool ffbEnabled=false,int ffbStrength=30)
    {
        // Layout: RVW6 <session> <seq> <active> <steering> <throttle> <brake>
        // <handbrake> <clutch> <engineCount> <gear> <funcMask> <clutchRequired>
        // <fovDeg> <heldActions> <actionCounts> <visualWheelDegrees>
        // <visualSteeringAngle> <ffbEnabled> <ffbStrength 0..100>
        return string.Format(CultureInfo.InvariantCulture,"RVW6 {0} {1} {2} {3:F6} {4:F6} {5:F6} {6:F6} {7:F6} {8} {9} {10} {11} {12} {13} {14} {15} {16:F6} {17} {18}\n",
            session,sequence,active?1:0,values[0],values[1],values[2],values[3],values[4],enginePresses,gear,mask,clutchRequired?1:0,fov,heldActions,string.Join(",",actionCounts??new long[ActionCatalog.Names.Length]),visualDegrees,visualAngle,ffbEnabled?1:0,Math.Max(0,Math.Min(100,ffbStrength)));
    }
    public static void Write(string path,string contents)
    {
        string temporary=path+".tmp";
        File.WriteAllText(temporary,contents,new UTF8Encoding(false));
        // File.Replace swaps the finished temp file over an existing target. Move is used only
        // when no target exists yet, because Replace needs one.
        if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);
    }
}
