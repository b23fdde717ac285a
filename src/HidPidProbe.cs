using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace RVWheel {
/// <summary>
/// Tells whether the steering device chosen in the profile is driven by the HID PID class
/// force-feedback driver, as DirectInput reports it.
/// </summary>
static class HidPidProbe {
    static readonly Guid HidPidDriver=new Guid("EEC6993A-B3FD-11D2-A916-00C04FB98638");
    public static string ReadSelectedSteeringDevice(string profilePath) {
        Profile profile=null;
        if(File.Exists(profilePath)) using(FileStream input=File.OpenRead(profilePath)) profile=(Profile)new DataContractJsonSerializer(typeof(Profile)).ReadObject(input);
        string key=profile==null||profile.Steering==null?"":profile.Steering.DeviceKey;
        if(String.IsNullOrEmpty(key)) return "HID PID capability probe: no steering device chosen in profile.json";
        // The key begins with SDL's GUID string, whose bytes 4-5 hold the vendor id and bytes 8-9
        // the product id, each little-endian.
        uint vendor=uint.Parse(key.Substring(10,2)+key.Substring(8,2),NumberStyles.HexNumber), product=uint.Parse(key.Substring(18,2)+key.Substring(16,2),NumberStyles.HexNumber);
        string ids="VID "+vendor.ToString("X4")+" PID "+product.ToString("X4");
        // A DirectInput product GUID starts with the product id in its high and the vendor id in
        // its low 16 bits.
        ForceFeedbackDevice match=DirectInputProbe.EnumerateForceFeedbackDevices().FirstOrDefault(d=>BitConverter.ToUInt32(d.ProductGuid.ToByteArray(),0)==(product<<16|vendor));
        if(match==null) return "HID PID capability probe: DirectInput lists no force-feedback device for steering "+ids;
        return "HID PID capability probe: steering "+ids+" ("+match.Name+") "+(match.ForceFeedbackDriver==HidPidDriver?"uses the HID PID class driver":"uses another force-feedback driver "+match.ForceFeedbackDriver.ToString("B"));
    }
}
}
