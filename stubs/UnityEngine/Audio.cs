// Stand-in for the engine's audio (UnityEngine.AudioModule). There is no sound device here: each play
// and each stop prints one line to standard output, so a run shows what played.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException($"AudioClip {name}: samples, channels and frequency must be above 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Copies interleaved samples in, from the frame offsetSamples on.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int inicio = offsetSamples * channels;
            if (data == null || inicio < 0 || inicio + data.Length > _data.Length) return false;
            Array.Copy(data, 0, _data, inicio, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _volume = 1f, _fim;
        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        /// <summary>True until the clip's length has passed in simulated time, or Stop.</summary>
        public bool isPlaying => clip != null && Time.unscaledTime < _fim;

        public void Play()
        {
            if (clip == null) return;
            _fim = Time.unscaledTime + clip.length;
            Console.Out.WriteLine(FormattableString.Invariant($"[audio] {clip.name} volume {volume:0.00} {clip.length:0.00} s"));
        }

        public void Stop()
        {
            _fim = 0;
            Console.Out.WriteLine("[audio] stop");
        }
    }
}
