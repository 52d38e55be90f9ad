// Stand-in for Unity's AudioClip and AudioSource. It is not Unity: nothing is heard; a clip keeps
// its samples and a source keeps what it last played, with only the members that the plugin, the
// example and the tests call.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Sample data.
    /// </summary>
    public class AudioClip : Object
    {
        private float[] _data;
        private int _channels;

        public int samples { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, _channels = channels, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * _channels, Math.Min(data.Length, _data.Length - (offsetSamples * _channels)));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * _channels, data, 0, Math.Min(data.Length, _data.Length - (offsetSamples * _channels)));
            return true;
        }
    }

    /// <summary>
    /// Plays clips; keeps the last clip and volume it played.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public AudioClip lastClip { get; private set; }
        public float lastVolume { get; private set; }

        public void Play()
        {
            isPlaying = true;
            lastClip = clip;
            lastVolume = volume;
        }

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            lastClip = clip;
            lastVolume = volume * volumeScale;
        }
    }
}
