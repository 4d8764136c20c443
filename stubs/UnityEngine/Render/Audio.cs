// Stand-in for UnityEngine's AudioClip, AudioSource, AudioListener and AudioSettings, written from Sfx.cs's
// calls. Clips keep their samples; sources play nothing but report isPlaying for the clip's length on the
// stand-in's clock.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Loaded = 2 }

    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        internal float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("clip length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool LoadAudioData() => true;

        /// <summary>Writes interleaved samples from offsetSamples on (what fits).</summary>
        public bool SetData(float[] source, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (at < 0 || at >= data.Length) return false;
            Array.Copy(source, 0, data, at, Math.Min(source.Length, data.Length - at));
            return true;
        }

        /// <summary>Reads interleaved samples from offsetSamples on (what fits).</summary>
        public bool GetData(float[] target, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (at < 0 || at >= data.Length) return false;
            Array.Copy(data, at, target, 0, Math.Min(target.Length, data.Length - at));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt = float.NaN;

        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1;
        public float panStereo { get; set; }

        /// <summary>From Play until the clip has run its length (for ever when looping).</summary>
        public bool isPlaying => clip != null && !float.IsNaN(startedAt) && (loop || Time.unscaledTime - startedAt < clip.length);

        public void Play()
        {
            startedAt = clip != null ? Time.unscaledTime : float.NaN;
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1;
    }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }
}
