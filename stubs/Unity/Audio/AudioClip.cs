// Stand-in for the Unity engine's AudioClip. Not the engine: blank placeholder sound with a name and a
// length, written from the calls the game makes. No samples are held and nothing is heard.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>A clip made as placeholder art by name alone (say from a data file) lasts a second.</summary>
        private AudioClip()
        {
            length = 1f;
        }

        /// <summary>The clip's length in seconds at pitch 1.</summary>
        public float length { get; private set; }

        /// <summary>Makes a blank placeholder clip of <paramref name="lengthSeconds"/> seconds (for the host).</summary>
        public static AudioClip Placeholder(string name, float lengthSeconds) =>
            new AudioClip { name = name, length = Mathf.Max(0f, lengthSeconds) };
    }
}
