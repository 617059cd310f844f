// Stand-in for the Unity engine's EventSystem (uGUI). Not the engine: the game only names the namespace;
// the pointer is handled by the stand-in itself (UIPointer), so a scene may hold this or not.
namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
    }
}
