// Stand-in for Unity's audio: AudioClip keeps only its name; AudioSource plays nothing.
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
        public void PlayOneShot(AudioClip clip) { }
    }
}
