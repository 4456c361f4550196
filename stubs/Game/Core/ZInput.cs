// Stand-in for the game's input layer (ZInput), gamepad side: buttons and sticks the host sets, with press and release edges lasting one frame.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    private sealed class Button
    {
        public bool down;
        public int pressedFrame = -1;
        public int releasedFrame = -1;
    }

    private static readonly Dictionary<string, Button> s_buttons = new Dictionary<string, Button>();
    private static readonly Dictionary<string, string> s_shown = new Dictionary<string, string>
    {
        { "JoyButtonA", "A" }, { "JoyButtonB", "B" }, { "JoyButtonX", "X" }, { "JoyButtonY", "Y" },
        { "JoyLBumper", "LB" }, { "JoyRBumper", "RB" }, { "JoyLTrigger", "LT" }, { "JoyRTrigger", "RT" },
        { "JoyDPadUp", "D-Pad Up" }, { "JoyDPadDown", "D-Pad Down" }, { "JoyDPadLeft", "D-Pad Left" }, { "JoyDPadRight", "D-Pad Right" },
        { "JoyBack", "Back" }, { "JoyStart", "Start" }, { "JoyLStick", "LS" }, { "JoyRStick", "RS" },
    };
    private static bool s_gamepad;
    private static Vector2 s_left;
    private static Vector2 s_right;

    private static Button Get(string name)
    {
        if (!s_buttons.TryGetValue(name, out Button b)) s_buttons[name] = b = new Button();
        return b;
    }

    /// <summary>
    /// Only the host's SetGamepad call changes this, while the game's ZInput switches it by itself
    /// as gamepad or mouse input comes in.
    /// </summary>
    public static bool IsGamepadActive() => s_gamepad;
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out Button b) && b.down;
    // The frame counter moves on as a frame starts, so an edge set between frames belongs to the next one.
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out Button b) && b.pressedFrame == Time.frameCount;
    public static float GetJoyLeftStickX() => s_left.x;
    public static float GetJoyLeftStickY() => s_left.y;
    public static float GetJoyRightStickX() => s_right.x;
    public static float GetJoyRightStickY() => s_right.y;
    public static string GetBoundKeyString(string name) => s_shown.TryGetValue(name, out string shown) ? shown : name;

    // Host side.
    public static void SetGamepad(bool active) => s_gamepad = active;

    public static void SetButton(string name, bool down)
    {
        Button b = Get(name);
        if (b.down == down) return;
        b.down = down;
        if (down) b.pressedFrame = Time.frameCount + 1;
        else b.releasedFrame = Time.frameCount + 1;
    }

    public static void SetStick(bool right, float x, float y)
    {
        if (right) s_right = new Vector2(x, y);
        else s_left = new Vector2(x, y);
    }
}
