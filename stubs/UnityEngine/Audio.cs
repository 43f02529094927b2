// Stand-in for Unity's audio: AudioClip keeps only its name; AudioSource plays nothing and records each clip it was asked to play in `played`.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public readonly List<AudioClip> played = new List<AudioClip>();
        public void PlayOneShot(AudioClip clip) => played.Add(clip);
    }
}
