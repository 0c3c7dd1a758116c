/*
 * Replaces a gun's shot sounds with 16-bit PCM WAV clips embedded in the assembly. Apply asks Load
 * for up to two variants per key. Load reads the manifest resource and hands the bytes to FromWav
 * for parsing. It then caches the resulting AudioClip, or null, by file name in a static
 * dictionary shared across calls.
 */
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteTia;

internal static class GunSounds
{
    /// <summary>
    /// Null results are stored too, so a missing file is looked up and warned about only once.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> cache = new();

    internal static void Apply(ItemGun gun, string key)
    {
        if (gun == null || gun.soundShoot == null) return;
        var clips = new List<AudioClip>();
        foreach (var letter in new[] { "a", "b" })
        {
            var clip = Load("sfx_" + key + "_" + letter + ".wav");
            if (clip != null) clips.Add(clip);
        }
        // If neither variant is found, the gun keeps its existing sounds.
        if (clips.Count == 0)
            return;
        gun.soundShoot.Sounds = clips.ToArray();
        gun.soundShoot.PitchRandom = Mathf.Min(gun.soundShoot.PitchRandom, 0.05f);
    }

    private static AudioClip Load(string file)
    {
        if (cache.TryGetValue(file, out var cached)) return cached;
        AudioClip clip = null;
        using (var s = typeof(GunSounds).Assembly.GetManifestResourceStream("BriteTia." + file))
        {
            if (s != null)
            {
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                clip = FromWav(ms.ToArray(), Path.GetFileNameWithoutExtension(file));
            }
        }
        if (clip == null)
            Plugin.Log.LogWarning("Ljud saknas: " + file);
        cache[file] = clip;
        return clip;
    }

    private static AudioClip FromWav(byte[] b, string name)
    {
        int channels = 1, rate = 48000, bits = 16;
        int dataStart = -1, dataLen = 0;
        // Offset 12 skips the RIFF header and WAVE tag. Each chunk is a 4-byte id, a 4-byte
        // length, then the body, padded to an even size as the (len & 1) term allows.
        int pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
            int len = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt ")
            {
                // Within the fmt body, channels sit at offset 2, sample rate at 4 and bits per
                // sample at 14.
                channels = BitConverter.ToInt16(b, pos + 10);
                rate = BitConverter.ToInt32(b, pos + 12);
                bits = BitConverter.ToInt16(b, pos + 22);
            }
            else if (id == "data")
            {
                dataStart = pos + 8; dataLen = Mathf.Min(len, b.Length - dataStart);
                break;
            }
            pos += 8 + len + (len & 1);
        }
        if (dataStart < 0 || bits != 16) return null;
        // Samples are interleaved. For example, 96000 data bytes in stereo give 48000 shorts and
        // 24000 frames, the length passed to Create.
        int samples = dataLen / 2;
        var data = new float[samples];
        for (int i = 0; i < samples; i++)
            data[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
        var clip = AudioClip.Create("ObriDor " + name, samples / channels, channels, rate, false);
        clip.SetData(data, 0);
        // The static cache keeps handing this clip out, so it must survive scene loads.
        UnityEngine.Object.DontDestroyOnLoad(clip);
        return clip;
    }
}
