/*
 * Keeps an open SDL joystick handle for each attached controller and tracks hot-plug by SDL
 * instance ID. The constructor sets the background-events hint and initialises SDL before the
 * first scan. Refresh closes handles of vanished devices and opens new ones. Update pumps events
 * and refreshes joystick state before axes are read. Dispose closes the handles and shuts SDL
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RVWheel;

internal sealed class Device
{
    public int Instance;
    public int Axes, Buttons, Hats;
    public IntPtr Handle;
    /// <summary>
    /// Key joins the GUID string with the serial, or with the device path when no serial is
    /// reported, so a saved binding can find the same controller again.
    /// </summary>
    public string Key, Name;
    public override string ToString() => $"{Name} ({Axes} axes, {Buttons} buttons, {Hats} POV)";
}

internal sealed class Devices : IDisposable
{
    public readonly List<Device> Items=new();
    public Devices()
    {
        SDL.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
        if (SDL.SDL_Init(0x00004200)!=0) throw new Exception(SDL.Text(SDL.SDL_GetError()));
        Refresh();
    }
    /// <summary>
    /// Returns true when any device was removed or added since the last scan.
    /// </summary>
    public bool Refresh()
    {
        bool changed=false; SDL.SDL_PumpEvents();
        var ids=new HashSet<int>(); for(int i=0;i<SDL.SDL_NumJoysticks();i++)ids.Add(SDL.SDL_JoystickGetDeviceInstanceID(i));
        if(Items.Any(x=>!ids.Contains(x.Instance))) changed=true;
        foreach(var old in Items.Where(x=>!ids.Contains(x.Instance)).ToList()) { SDL.SDL_JoystickClose(old.Handle); Items.Remove(old); }
        for(int i=0;i<SDL.SDL_NumJoysticks();i++)
        {
            int id=SDL.SDL_JoystickGetDeviceInstanceID(i);
            if(Items.Any(x=>x.Instance==id)) continue;
            // A device that fails to open is skipped here and tried again on the next Refresh.
            var h=SDL.SDL_JoystickOpen(i); if(h==IntPtr.Zero)continue;
            var s=new System.Text.StringBuilder(33); SDL.SDL_JoystickGetGUIDString(SDL.SDL_JoystickGetGUID(h),s,33);
            var serial=SDL.Text(SDL.SDL_JoystickGetSerial(h)); var path=SDL.Text(SDL.SDL_JoystickPath(h));
            Items.Add(new Device{Instance=id,Handle=h,Key=$"{s}|{(serial.Length>0?"serial:"+serial:"path:"+path)}",Name=SDL.Text(SDL.SDL_JoystickName(h)),Axes=SDL.SDL_JoystickNumAxes(h),Buttons=SDL.SDL_JoystickNumButtons(h),Hats=Math.Max(0,SDL.SDL_JoystickNumHats(h))}); changed=true;
        }
        return changed;
    }
    /// <summary>
    /// Returns null both when no device has the key and when several share it, so an ambiguous key
    /// resolves to nothing rather than to one of them.
    /// </summary>
    public Device Resolve(string key){ var matches=Items.Where(x=>x.Key==key).ToList(); return matches.Count==1?matches[0]:null; }
    public void Update(){ SDL.SDL_PumpEvents(); SDL.SDL_JoystickUpdate(); }
    public void Dispose(){ foreach(var d in Items) SDL.SDL_JoystickClose(d.Handle); SDL.SDL_Quit(); }
}
