/*
 * Declares the SDL2 entry points that the device code calls, all using the C calling convention,
 * plus a helper that turns SDL's C strings into .NET strings. Text-returning functions are
 * declared as IntPtr, so the caller copies the text through Text and never frees the pointer.
 * Joystick GUIDs travel by value as a 16-byte struct.
 */
using System;
using System.Runtime.InteropServices;

namespace RVWheel;

internal static class SDL
{
    private const string Lib = "SDL2.dll";
    /// <summary>
    /// Two 64-bit fields give the 16 bytes of SDL's joystick GUID, passed by value in both
    /// directions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct GuidBytes { public ulong A, B; }
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern int SDL_Init(uint flags);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern void SDL_Quit();
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern int SDL_SetHint(string name, string value);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr SDL_GetError();
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern void SDL_PumpEvents();
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern void SDL_JoystickUpdate();
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern int SDL_NumJoysticks();
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern int SDL_JoystickGetDeviceInstanceID(int index);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr SDL_JoystickOpen(int index);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern void SDL_JoystickClose(IntPtr joystick);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr SDL_JoystickName(IntPtr joystick);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr SDL_JoystickPath(IntPtr joystick);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr SDL_JoystickGetSerial(IntPtr joystick);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern GuidBytes SDL_JoystickGetGUID(IntPtr joystick);
    /// <summary>
    /// The caller supplies a buffer of at least 33 characters: 32 hex digits and a terminator.
    /// </summary>
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern void SDL_JoystickGetGUIDString(GuidBytes guid, System.Text.StringBuilder output, int size);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern int SDL_JoystickNumAxes(IntPtr joystick);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern int SDL_JoystickNumButtons(IntPtr joystick);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern int SDL_JoystickNumHats(IntPtr joystick);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern byte SDL_JoystickGetHat(IntPtr joystick, int hat);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern short SDL_JoystickGetAxis(IntPtr joystick, int axis);
    [DllImport(Lib, CallingConvention=CallingConvention.Cdecl)] public static extern byte SDL_JoystickGetButton(IntPtr joystick, int button);

    /// <summary>
    /// Counts bytes up to the terminating zero, copies them and decodes them as UTF-8. A null
    /// pointer yields an empty string, which lets Devices fall back from serial to path.
    /// </summary>
    public static string Text(IntPtr p)
    {
        if (p==IntPtr.Zero) return "";
        int n=0; while(Marshal.ReadByte(p,n)!=0)n++;
        var b=new byte[n]; Marshal.Copy(p,b,0,n);
        return System.Text.Encoding.UTF8.GetString(b);
    }
}
