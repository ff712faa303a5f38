// Stand-in for Unity's assets and media: Resources.Load from the folders the host names (WAV to AudioClip
// with its true length, PNG to Sprite through StbImageSharp, MP4 to VideoClip with the length of its mvhd
// box), AudioSource and VideoPlayer keeping their own clocks, textures and screenshots. No sound device,
// renderer or decoder: nothing is heard or drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Video;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly List<string> folders = new List<string>();
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        internal static void SetFolders(IEnumerable<string> resourceFolders)
        {
            folders.Clear();
            folders.AddRange(resourceFolders);
            cache.Clear();
        }

        public static T Load<T>(string path) where T : Object
        {
            // The file type follows T alone: AudioClip reads .wav, Sprite reads .png and any other
            // type reads .mp4. Unity finds a Resources asset by its path whatever its format.
            string extension = typeof(T) == typeof(AudioClip) ? ".wav" : typeof(T) == typeof(Sprite) ? ".png" : ".mp4";
            string key = typeof(T).Name + ":" + path;
            if (!cache.TryGetValue(key, out Object asset))
            {
                string file = folders.Select(f => Path.Combine(f, path + extension)).FirstOrDefault(File.Exists);
                asset = file == null ? null : Read(typeof(T), file);
                if (asset != null)
                {
                    asset.name = Path.GetFileName(path);
                }
                cache[key] = asset;
            }
            return asset as T;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.live.OfType<T>().ToArray();
        }

        private static Object Read(Type type, string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            if (type == typeof(AudioClip))
            {
                return new AudioClip { length = WavLength(bytes) };
            }
            if (type == typeof(Sprite))
            {
                Texture2D texture = new Texture2D(2, 2);
                texture.LoadImage(bytes);
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            return new VideoClip { length = Mp4Length(bytes) };
        }

        /// <summary>
        /// Seconds of sound in a PCM WAV file: the data chunk's size over the bytes per second of its fmt chunk.
        /// </summary>
        private static float WavLength(byte[] wav)
        {
            int bytesPerSecond = 0;
            for (int pos = 12; pos + 8 <= wav.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                int size = BitConverter.ToInt32(wav, pos + 4);
                if (id == "fmt ")
                {
                    bytesPerSecond = BitConverter.ToInt32(wav, pos + 16);
                }
                else if (id == "data" && bytesPerSecond > 0)
                {
                    return (float)size / bytesPerSecond;
                }
                pos += 8 + size + (size & 1);
            }
            return 0f;
        }

        /// <summary>
        /// Seconds of an MP4 file: the duration over the time scale of the mvhd box inside moov.
        /// </summary>
        private static double Mp4Length(byte[] mp4)
        {
            for (int pos = 0; pos + 8 <= mp4.Length;)
            {
                int size = BigEndian(mp4, pos, 4);
                string type = System.Text.Encoding.ASCII.GetString(mp4, pos + 4, 4);
                if (type == "moov")
                {
                    pos += 8;
                    continue;
                }
                if (type == "mvhd")
                {
                    bool wide = mp4[pos + 8] == 1;
                    int at = pos + 12 + (wide ? 16 : 8);
                    return (double)BigEndian(mp4, at + 4, wide ? 8 : 4) / BigEndian(mp4, at, 4);
                }
                if (size < 8)
                {
                    break;
                }
                pos += size;
            }
            return 0;
        }

        private static int BigEndian(byte[] bytes, int at, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | bytes[at + i];
            }
            return (int)value;
        }
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }

        public static float volume { get; set; } = 1f;
    }

    /// <summary>
    /// Plays on a clock of its own: time moves on while playing, and stops or wraps at the clip's end.
    /// The clock waits while AudioListener.pause is set.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private readonly List<float> oneShots = new List<float>();
        private bool playing;
        private bool paused;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float time { get; set; }

        public bool isPlaying => (playing && !paused) || oneShots.Count > 0;

        public void Play()
        {
            playing = clip != null;
            paused = false;
        }

        public void Pause()
        {
            paused = true;
        }

        public void UnPause()
        {
            paused = false;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            time = 0f;
            oneShots.Clear();
        }

        /// <summary>
        /// volumeScale is ignored here, while Unity applies it to the one-shot's loudness.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot != null)
            {
                oneShots.Add(oneShot.length);
            }
        }

        internal void Tick(float dt)
        {
            if (AudioListener.pause)
            {
                return;
            }
            for (int i = oneShots.Count - 1; i >= 0; i--)
            {
                oneShots[i] -= dt;
                if (oneShots[i] <= 0f)
                {
                    oneShots.RemoveAt(i);
                }
            }
            if (!playing || paused)
            {
                return;
            }
            time += dt * Mathf.Abs(pitch);
            if (time >= clip.length)
            {
                if (loop && clip.length > 0f)
                {
                    time %= clip.length;
                }
                else
                {
                    Stop();
                }
            }
        }
    }

    public class Texture2D : Object
    {
        private byte[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public bool LoadImage(byte[] data)
        {
            ImageResult image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            pixels = image.Data;
            // This always returns true, while Unity's LoadImage returns false for data it cannot
            // decode.
            return true;
        }

        public byte[] EncodeToPNG()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WritePng(pixels ?? new byte[width * height * 4], width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The rect and pivot are ignored, and the sprite keeps no reference to its texture,
            // unlike Unity's Sprite, which exposes it through Sprite.texture.
            return new Sprite { name = texture.name };
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Nothing is drawn here, so the screen is a blank texture of its size.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            return new Texture2D((int)Camera.ScreenWidth, (int)Camera.ScreenHeight);
        }
    }

    public class SpriteRenderer : Behaviour
    {
        public bool flipX { get; set; }
    }

    /// <summary>
    /// Keeps the parameters it is given; there is no state machine, so a trigger stays set until Rebind.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();

        public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value)
        {
            parameters[name] = value;
        }

        public bool GetBool(string name)
        {
            return parameters.TryGetValue(name, out bool value) && value;
        }

        public void SetTrigger(string name)
        {
            parameters[name] = true;
        }

        public void Rebind()
        {
            parameters.Clear();
        }

        /// <summary>
        /// This does nothing, while Unity's Animator.Update advances the state machine by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime)
        {
        }
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        public double length { get; internal set; }
    }

    /// <summary>
    /// Plays on a clock of its own and raises loopPointReached at the clip's end, then wraps when looping
    /// or stops.
    /// </summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        public VideoClip clip { get; set; }

        public bool isLooping { get; set; }

        public bool isPlaying { get; private set; }

        /// <summary>
        /// Only this class can change the time here, while Unity's VideoPlayer.time can be set from
        /// outside to seek.
        /// </summary>
        public double time { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0;
        }

        internal void Tick(float dt)
        {
            if (!isPlaying || clip == null || clip.length <= 0)
            {
                return;
            }
            time += dt;
            if (time >= clip.length)
            {
                loopPointReached?.Invoke(this);
                if (isLooping)
                {
                    time -= clip.length;
                }
                else
                {
                    Stop();
                }
            }
        }
    }
}
