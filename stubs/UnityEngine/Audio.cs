// Stand-in for Unity's audio: AudioClip keeps its samples; AudioSource plays nothing and records each clip it was asked to play in `played`.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples, Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public readonly List<AudioClip> played = new List<AudioClip>();
        public void PlayOneShot(AudioClip clip) => played.Add(clip);
    }
}
