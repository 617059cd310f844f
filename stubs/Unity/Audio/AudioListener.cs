// Stand-in for the Unity engine's AudioListener. Not the engine: a marker component for where sound is
// heard, and the global pause, written from the calls the game makes.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        /// <summary>While true every source holds its place and nothing is heard.</summary>
        public static bool pause { get; set; }
    }
}
