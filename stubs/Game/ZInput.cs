// Stand-in for the game's ZInput: named buttons read from a state table the host sets
// (Press/Release, NextFrame ends the frame), plus the gamepad flags and key bindings.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ZInput
{
    public static ZInput instance = new ZInput();
    public static HashSet<string> s_held = new HashSet<string>();
    public static HashSet<string> s_pressed = new HashSet<string>();
    public static bool s_gamepadActive;
    public static bool s_nonClassic;
    public static Dictionary<string, string> s_bindings = new Dictionary<string, string>();

    public static void Press(string name) { if (s_held.Add(name)) s_pressed.Add(name); }

    public static void Release(string name) { s_held.Remove(name); }

    public static void NextFrame() { s_pressed.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) { return s_held.Contains(name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) { return s_pressed.Contains(name); }

    public static bool IsGamepadActive() { return s_gamepadActive; }

    public static bool IsNonClassicFunctionality() { return s_nonClassic; }

    public static string GetBoundKeyString(string name) { return s_bindings.TryGetValue(name, out string key) ? key : name; }
}
