using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// The gun's sounds, one clip per name, read once at load from sounds/&lt;name&gt;.wav beside the
/// DLL (16-bit PCM WAV). A clip that fails to load is only logged; playing it does nothing.
/// </summary>
internal static class PortalSounds
{
    private static readonly string[] Names = { "fire_blue", "fire_orange", "open_blue", "open_orange", "close", "fizzle" };
    private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

    public static void LoadAll(ManualLogSource log)
    {
        // Cleared first, so a second load (a reloaded plugin) does not keep clips of the first.
        Clips.Clear();
        string dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "sounds");
        foreach (string name in Names)
        {
            string path = Path.Combine(dir, name + ".wav");
            try
            {
                if (!File.Exists(path)) throw new FileNotFoundException("file missing");
                Clips[name] = ReadWav(name, File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                log.LogWarning($"[PortalRenderSpike] Sound '{name}': could not load '{path}' ({e.Message}) - it will be silent.");
            }
        }
        log.LogInfo($"[PortalRenderSpike] Sounds: loaded {Clips.Count}/{Names.Length} clips from '{dir}'.");
    }

    public static void Play(string name, Vector3 position, float volume)
    {
        // A name without a clip (not shipped, failed to load) is silently skipped.
        if (name != null && Clips.TryGetValue(name, out AudioClip clip) && clip != null)
            AudioSource.PlayClipAtPoint(clip, position, volume);
    }

    /// <summary>
    /// Reads a RIFF/WAVE file's fmt and data chunks into a clip. Chunks are walked rather than read
    /// at fixed offsets, since writers may put others (LIST, fact) before the data.
    /// </summary>
    private static AudioClip ReadWav(string name, byte[] bytes)
    {
        if (bytes.Length < 12 || ReadTag(bytes, 0) != "RIFF" || ReadTag(bytes, 8) != "WAVE")
            throw new InvalidDataException("not a RIFF/WAVE file");
        int channels = 0, frequency = 0, dataStart = -1, dataLength = 0;
        for (int pos = 12; pos + 8 <= bytes.Length;)
        {
            string id = ReadTag(bytes, pos);
            int size = BitConverter.ToInt32(bytes, pos + 4);
            int body = pos + 8;
            if (id == "fmt " && size >= 16)
            {
                int format = BitConverter.ToUInt16(bytes, body);
                int bits = BitConverter.ToUInt16(bytes, body + 14);
                if (format != 1 || bits != 16)
                    throw new InvalidDataException($"format {format}, {bits}-bit; only 16-bit PCM is read");
                channels = BitConverter.ToUInt16(bytes, body + 2);
                frequency = BitConverter.ToInt32(bytes, body + 4);
            }
            else if (id == "data")
            {
                // A size past the end (a file cut short, or a streaming writer's placeholder) is
                // clamped to what is there.
                dataStart = body;
                dataLength = (int)Math.Min((uint)size, (uint)(bytes.Length - body));
            }
            if (size < 0 || body + size > bytes.Length) break;
            // Chunks are padded to an even length.
            pos = body + size + (size & 1);
        }
        if (channels <= 0 || frequency <= 0) throw new InvalidDataException("no usable fmt chunk");
        if (dataStart < 0) throw new InvalidDataException("no data chunk");
        int frames = dataLength / 2 / channels;
        if (frames == 0) throw new InvalidDataException("no samples");
        float[] samples = new float[frames * channels];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = BitConverter.ToInt16(bytes, dataStart + i * 2) / 32768f;
        AudioClip clip = AudioClip.Create(name, frames, channels, frequency, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private static string ReadTag(byte[] bytes, int offset)
    {
        return System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
    }
}
