// Stand-in for the Unity engine (UnityEngine): audio clips and sources, keyboard and mouse input. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    float[] m_Data = new float[0];
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? samples / (float)frequency : 0f;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
        return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
    }
    // Interleaved samples; offsetSamples counts sample frames.
    public bool SetData(float[] data, int offsetSamples)
    {
        int start = offsetSamples * channels;
        if (data == null || start < 0 || start > m_Data.Length) return false;
        Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
        return true;
    }
    public bool GetData(float[] data, int offsetSamples)
    {
        int start = offsetSamples * channels;
        if (data == null || start < 0 || start > m_Data.Length) return false;
        Array.Copy(m_Data, start, data, 0, Math.Min(data.Length, m_Data.Length - start));
        return true;
    }
    internal override Object CloneAsset() { var c = (AudioClip)base.CloneAsset(); c.m_Data = (float[])m_Data.Clone(); return c; }
}

public class AudioSource : Behaviour
{
    double m_Start;
    bool m_Playing;
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; } = true;
    float Elapsed => (float)((Time.timeAsDouble - m_Start) * Math.Abs(pitch));
    // Playing until the clip's length has passed in engine time (or forever when looping), while active and enabled.
    public bool isPlaying => m_Playing && isActiveAndEnabled && clip != null && (loop || Elapsed < clip.length);
    public float time => clip == null || clip.length <= 0f ? 0f : loop ? Elapsed % clip.length : Math.Min(Elapsed, clip.length);
    public void Play() { m_Playing = clip != null; m_Start = Time.timeAsDouble; }
    public void Stop() => m_Playing = false;
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
    {
        var go = new GameObject("One shot audio");
        go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip; src.spatialBlend = 1f; src.volume = volume;
        src.Play();
        Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
    }
}

public class AudioListener : Behaviour
{
    public static float volume { get; set; } = 1f;
    public static bool pause { get; set; }
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
    Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
    LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
    UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
    RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
}

// Key and mouse states for the current frame; the host sets them between frames.
public static class Input
{
    static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
    static readonly HashSet<KeyCode> s_NextDown = new HashSet<KeyCode>(), s_NextUp = new HashSet<KeyCode>(), s_PressOnly = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key) => s_Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
    public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    public static Vector3 mousePosition { get; set; }

    // Stand-in only: held and down during the next RunFrame only, released (up) the frame after.
    // A press right after a press (no frame between) drops the pending release, so the key is held again.
    public static void Press(KeyCode key) { s_NextUp.Remove(key); s_NextDown.Add(key); s_PressOnly.Add(key); }
    // Stand-in only: down on the next frame and held until Release.
    public static void Hold(KeyCode key) { if (!s_Held.Contains(key)) s_NextDown.Add(key); s_PressOnly.Remove(key); }
    // Stand-in only: up on the next frame.
    public static void Release(KeyCode key) { if (s_Held.Contains(key) || s_NextDown.Contains(key)) s_NextUp.Add(key); }

    internal static void BeginFrame()
    {
        s_Down.Clear(); s_Up.Clear();
        foreach (var k in s_NextDown) { s_Down.Add(k); s_Held.Add(k); }
        foreach (var k in s_NextUp) { s_Up.Add(k); s_Held.Remove(k); }
        s_NextDown.Clear(); s_NextUp.Clear();
    }
    internal static void EndFrame()
    {
        foreach (var k in s_PressOnly) if (s_Held.Contains(k)) s_NextUp.Add(k);
        s_PressOnly.Clear();
        s_Down.Clear(); s_Up.Clear();
    }
    internal static void ResetState()
    {
        foreach (var s in new[] { s_Held, s_Down, s_Up, s_NextDown, s_NextUp, s_PressOnly }) s.Clear();
        mousePosition = Vector3.zero;
    }
}
