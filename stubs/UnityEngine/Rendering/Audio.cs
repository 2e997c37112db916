// Stand-in for UnityEngine.AudioSource, AudioClip and Microphone (Unity audio module): clips hold their samples,
// sources keep what is set and their play state; the microphone stand-in records into a looping clip as the clock runs,
// silence unless a sound is fed to it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool GetData(float[] data, int offsetSamples)
        {
            // This stub fills the microphone's clip only when the clip is read or its position is
            // asked for, so reading first brings the clip up to the clock. Unity's microphone
            // fills the clip continuously.
            Microphone.Advance(this);
            for (int i = 0; i < data.Length && this.data.Length > 0; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && this.data.Length > 0; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float spatialBlend { get; set; }
        public bool isPlaying => playing && clip && (loop || Time.realtimeSinceStartup - startedAt < clip.length);

        public void Play() { playing = true; startedAt = Time.realtimeSinceStartup; }
        public void Stop() => playing = false;
    }

    public static class Microphone
    {
        const string Device = "Stand-in Microphone";

        sealed class Recording { public AudioClip clip; public bool loop; public double startedAt; public long written; }

        static readonly Dictionary<string, Recording> recordings = new();
        static Func<double, float> sound;
        static double soundFrom, soundUntil;

        static Microphone() => Engine.shutdown += () => sound = null;

        /// <summary>
        /// This is always the one fixed name, unlike Unity, which lists the machine's recording
        /// devices.
        /// </summary>
        public static string[] devices => new[] { Device };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string key = Key(deviceName);
            if (key == null) return null;
            var clip = AudioClip.Create("Microphone", Math.Max(1, lengthSec) * frequency, 1, frequency, false);
            recordings[key] = new Recording { clip = clip, loop = loop, startedAt = Now };
            return clip;
        }

        public static void End(string deviceName) => recordings.Remove(Key(deviceName) ?? "");
        public static bool IsRecording(string deviceName) => Key(deviceName) is string key && recordings.ContainsKey(key);

        public static int GetPosition(string deviceName)
        {
            if (Key(deviceName) is not string key || !recordings.TryGetValue(key, out Recording r)) return 0;
            Advance(r.clip);
            return (int)(r.written % r.clip.samples);
        }

        /// <summary>Stand-in only (not Unity API): a sound reaching the microphone from now for that many seconds, its sample
        /// at each time (seconds on the clock); the player's devices feed it.</summary>
        public static void Feed(Func<double, float> signal, double seconds)
        {
            sound = signal;
            soundFrom = Now;
            soundUntil = Now + seconds;
        }

        // Writes the samples captured since the last look into the recording's clip.
        internal static void Advance(AudioClip clip)
        {
            foreach (Recording r in recordings.Values)
            {
                if (r.clip != clip) continue;
                // This is the number of samples due by the clock: 0.5 s after Start at 16000 Hz
                // gives 8000. A non-looping recording stops at the clip's length, and when more
                // than one clip's worth is due, only the last lap is generated.
                long due = (long)((Now - r.startedAt) * clip.frequency);
                if (!r.loop) due = Math.Min(due, clip.samples);
                var chunk = new float[Math.Min(due - r.written, clip.samples)];
                if (chunk.Length <= 0) return;
                for (int i = 0; i < chunk.Length; i++) chunk[i] = Heard(r.startedAt + (double)(due - chunk.Length + i) / clip.frequency);
                clip.SetData(chunk, (int)((due - chunk.Length) % clip.samples));
                r.written = due;
                return;
            }
        }

        static float Heard(double time) => sound != null && time >= soundFrom && time < soundUntil ? sound(time) : 0f;
        static string Key(string deviceName) => string.IsNullOrEmpty(deviceName) || deviceName == Device ? Device : null;
        static double Now => Time.realtimeSinceStartupAsDouble;
    }
}
