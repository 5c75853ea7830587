// Stand-in for the Unity engine (UnityEngine): audio clips and sources, keyboard and mouse input. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

// A clip's shape only: no sample is ever read back.
public sealed class AudioClip : Object
{
    int samples, channels, frequency;
    float[] data;
    public float length => frequency > 0 ? samples / (float)frequency : 0f;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
        return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
    }
    // Interleaved samples from offsetSamples on; what does not fit the clip is cut off.
    public void SetData(float[] values, int offsetSamples) =>
        Array.Copy(values, 0, data, offsetSamples * channels, Math.Max(0, Math.Min(values.Length, data.Length - offsetSamples * channels)));
}

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public void Play() { }
    // A one-shot source at the point, destroyed once the clip's length has passed.
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
    {
        var go = new GameObject("One shot audio");
        go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip; src.volume = volume;
        Destroy(go, clip.length);
    }
}

public enum KeyCode
{
    Semicolon = 59, Backslash = 92, RightBracket = 93, B = 98, E = 101, G = 103, H = 104, J = 106, N = 110, Y = 121,
    F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, RightShift = 303, LeftShift = 304,
    Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327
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
    }
}
