/*
 * Stand-in for the Unity engine's audio: AudioClip keeps its name, samples, channels and rate, and
 * AudioSource prints each clip it is asked to play.
 */
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Console.WriteLine($"[Audio] PlayOneShot {clip.name} ({clip.samples} samples, {clip.frequency} Hz) at volume {volumeScale:0.###}");
        }
    }
}
