// Stand-in for the Unity engine's Camera and Gizmos. Not the engine: the camera is an orthographic
// view of a 1280x720 screen at the camera transform's position (plus any camera impulse); nothing is
// drawn, and Gizmos do nothing (they are only called from OnDrawGizmos*, which never runs).
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour, IScreenItem
    {
        private const float ScreenWidth = 1280f;
        private const float ScreenHeight = 720f;

        /// <summary>The enabled camera tagged "MainCamera" on an active object, if any.</summary>
        public static Camera main => PlayerLoop.SceneObjects<Camera>(false).FirstOrDefault(c => c.CompareTag("MainCamera"));

        public bool orthographic { get; set; } = true;

        /// <summary>Half the view's height in world units.</summary>
        public float orthographicSize { get; set; } = 5f;

        public float aspect => ScreenWidth / ScreenHeight;

        /// <summary>Where the view is centred now: the transform's position shaken by the live camera impulses.</summary>
        internal Vector3 ViewPosition => transform.position + Unity.Cinemachine.CinemachineImpulseSource.OffsetNow();

        /// <summary>(0, 0) at the view's bottom left, (1, 1) at its top right; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = position - ViewPosition;
            float halfHeight = orthographicSize;
            float halfWidth = halfHeight * aspect;
            return new Vector3(
                halfWidth == 0f ? 0.5f : d.x / (2f * halfWidth) + 0.5f,
                halfHeight == 0f ? 0.5f : d.y / (2f * halfHeight) + 0.5f,
                d.z);
        }

        int IScreenItem.Order => 0;

        string IScreenItem.Describe()
        {
            if (!isActiveAndEnabled) return null;
            return $"camera at {ScreenText.F((Vector2)ViewPosition)} size {ScreenText.F(orthographicSize)}";
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
    }
}
