// Stand-in for UnityEngine's audio module (AudioClip, AudioSource, AudioMixerGroup): plain objects that keep their samples and settings and count what was played; nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int count = Math.Min(data.Length, _data.Length - offsetSamples * channels);
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Max(0, count));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int count = Math.Min(data.Length, _data.Length - offsetSamples * channels);
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Max(0, count));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Play sets this and only Stop clears it, because nothing plays out; in Unity it turns
        /// false once a non-looping clip ends.
        /// </summary>
        public bool isPlaying { get; private set; }

        // Every clip played through Play or PlayOneShot, in order (for tests and screens).
        public List<AudioClip> Played { get; private set; } = new List<AudioClip>();

        public void Play()
        {
            isPlaying = true;
            Played.Add(clip);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Played.Add(clip);

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
