// Stand-in for the Unity engine's audio mixer group. Not the engine: a named routing target that does
// nothing, written from the calls the game makes.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
