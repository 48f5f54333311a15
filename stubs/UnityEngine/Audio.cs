// Stand-in for the Unity engine's audio: nothing is heard; clips keep their samples.
using System;

namespace UnityEngine
{
    public sealed class AudioListener : Component { }

    public sealed class AudioSource : Component
    {
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1;
        public bool mute { get; set; }
        /// <summary>
        /// Plays nothing in this stub, unlike Unity, which plays the clip once through this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioClip : Object
    {
        float[] samples;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, samples = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }
}
