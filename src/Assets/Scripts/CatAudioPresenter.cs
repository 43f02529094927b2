/*
 * Builds a short synthesized clip at startup and plays it once for each Meow event passed in.
 */
using UnityEngine;
[RequireComponent(typeof(AudioSource))]
public class CatAudioPresenter : MonoBehaviour {
    AudioClip meow; AudioSource source;
    /// <summary>
    /// The clip is half a second of mono audio (11025 samples at 22050 Hz); the tone term falls
    /// from 600 to 425, and a half-sine envelope fades it in and out at .18 amplitude.
    /// </summary>
    void Awake() { source = GetComponent<AudioSource>(); source.playOnAwake = false; float[] samples = new float[11025]; for (int i = 0; i < samples.Length; i++) { float time = i / 22050f; float tone = 600 - 350 * time; samples[i] = Mathf.Sin(time * tone * Mathf.PI * 2) * Mathf.Sin(Mathf.PI * i / samples.Length) * .18f; } meow = AudioClip.Create("PlaceholderMeow", samples.Length, 1, 22050, false); meow.SetData(samples, 0); }
    public void Consume(CatEvent e) { if (e.type == "Meow" && source && meow) source.PlayOneShot(meow); }
}
