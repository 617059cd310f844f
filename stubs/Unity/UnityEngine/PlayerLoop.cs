// Stand-in for the Unity engine's player loop: object lifetimes, the frame (fixed steps, Start, Update,
// coroutines, LateUpdate, end-of-frame destruction) and scene loading. Not the engine: a plain version
// written from the calls the game makes. The host (play/, tests) registers scenes and steps frames here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        /// <summary>The frame step: 60 frames a second.</summary>
        public const float FrameTime = 1f / 60f;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        private static int deferDepth;
        private static int nextSceneHandle;
        private static object pendingLoad;

        // The stand-in's systems, each written in its own file, run at fixed points of each frame.
        static partial void UpdateInput();
        static partial void UpdateUI();
        static partial void SimulatePhysics();
        static partial void UpdateAnimators();
        static partial void UpdateAudio();

        internal static bool BuildingAssets { get; private set; }
        internal static Scene ActiveSceneForNewObjects { get; private set; }
        public static Scene ActiveScene { get; private set; }
        public static bool QuitRequested { get; internal set; }

        /// <summary>Registers a scene, built in code as its scene file would hold it, at the next build index.</summary>
        public static void RegisterScene(string name, Action build) => scenes.Add((name, build));

        internal static int SceneIndex(string name) => scenes.FindIndex(s => s.name == name || s.name.EndsWith("/" + name));

        /// <summary>Builds prefabs: objects made inside <paramref name="build"/> are assets, outside every scene.</summary>
        public static T Prefab<T>(Func<T> build)
        {
            bool was = BuildingAssets;
            BuildingAssets = true;
            try
            {
                return build();
            }
            finally
            {
                BuildingAssets = was;
            }
        }

        /// <summary>Forgets every object, scene and setting: a fresh start for the host or a test.</summary>
        public static void Reset()
        {
            // The last run's objects are gone, as in a new process: references kept in statics compare equal to null.
            foreach (GameObject go in objects)
            {
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
            objects.Clear();
            pendingDestroy.Clear();
            scenes.Clear();
            pendingLoad = null;
            deferDepth = 0;
            QuitRequested = false;
            ActiveScene = default;
            ActiveSceneForNewObjects = default;
            Time.ResetClock();
            InputSystem.InputFeed.Reset();
            AudioListener.pause = false;
            TMPro.TMP_Settings.fallbackFontAssets.Clear();
        }

        /// <summary>Loads a scene at once, as the first scene of a run is.</summary>
        public static void LoadNow(object scene)
        {
            int index = scene is int i ? i : SceneIndex((string)scene);
            if (index < 0 || index >= scenes.Count)
            {
                Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.isAsset && !go.dontDestroy && go.transform.parent == null) DestroyNow(go);
            }
            ActiveScene = new Scene(++nextSceneHandle, index);
            Time.OnLevelLoaded();
            Build(scenes[index].build);
        }

        private static void Build(Action build)
        {
            ActiveSceneForNewObjects = ActiveScene;
            Deferred(build);
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.isAsset && go.owningScene.handle == ActiveScene.handle && go.activeInHierarchy) Awaken(go);
            }
        }

        /// <summary>Runs <paramref name="build"/> with Awake and OnEnable held back, as a scene or prefab is read.</summary>
        internal static void Deferred(Action build)
        {
            deferDepth++;
            try
            {
                build();
            }
            finally
            {
                deferDepth--;
            }
        }

        internal static void AwakenTree(GameObject root)
        {
            if (!Live(root)) return;
            foreach (GameObject g in root.SelfAndDescendants().ToArray())
            {
                if (g.activeInHierarchy) Awaken(g);
            }
        }

        internal static void RequestLoad(object scene)
        {
            int index = scene is int i ? i : SceneIndex((string)scene);
            if (index < 0 || index >= scenes.Count)
            {
                Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            pendingLoad = index;
        }

        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<T> SceneObjects<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || go.isAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self)
                {
                    yield return self;
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (c is T t && !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return t;
                }
            }
        }

        internal static IEnumerable<T> AllObjects<T>() where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                foreach (T t in go.GetComponents<T>()) yield return t;
            }
        }

        // ---- lifetimes ----

        private static bool Live(GameObject go) => !go.isAsset && deferDepth == 0 && go.activeInHierarchy;

        internal static void OnComponentAdded(Component c)
        {
            if (!Live(c.owner)) return;
            AwakenComponent(c);
        }

        private static void Awaken(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) AwakenComponent(c);
        }

        private static void AwakenComponent(Component c)
        {
            if (c.destroyed || !c.owner.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Messages.Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.owner.activeInHierarchy && !b.enableSent)
            {
                b.enableSent = true;
                Messages.Send(c, "OnEnable");
            }
        }

        private static void Disable(Component c)
        {
            if (c is Behaviour b && b.enableSent)
            {
                b.enableSent = false;
                Messages.Send(c, "OnDisable");
            }
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool wasActive)
        {
            if (go.isAsset || deferDepth > 0) return;
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (GameObject g in go.SelfAndDescendants().ToArray())
            {
                if (now)
                {
                    if (g.activeInHierarchy) Awaken(g);
                }
                else
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour b, bool enabled)
        {
            if (!Live(b.owner) || b.destroyed) return;
            if (enabled) AwakenComponent(b);
            else Disable(b);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        public static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (GameObject g in go.SelfAndDescendants().Reverse().ToArray())
                {
                    foreach (Component c in g.components.ToArray()) DestroyComponent(c);
                    g.destroyed = true;
                }
                go.transform.parentTransform?.children.Remove(go.transform);
                objects.RemoveAll(o => o.destroyed);
            }
            else if (obj is Transform t)
            {
                // Destroying a Transform here destroys its whole GameObject. Unity refuses to
                // destroy a Transform: it logs an error and leaves the object in place.
                DestroyNow(t.owner);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.owner.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            Disable(c);
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            if (c.awoken) Messages.Send(c, "OnDestroy");
            c.destroyed = true;
        }

        // ---- coroutines ----

        internal static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    Finish(co);
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                // This stub resumes only on null, WaitForSeconds, WaitForFixedUpdate or a finished
                // Coroutine; an IEnumerator runs nested. Any other yielded value, such as 0 or a
                // WaitForEndOfFrame, matches none of the tests in RunFrame, so the coroutine stays
                // suspended. Unity resumes a plain value on the next frame and a WaitForEndOfFrame
                // at the end of the frame.
                co.waitingOn = y;
                co.waitFrame = Time.frameCount;
                co.resumeAt = y is WaitForSeconds w ? Time.time + w.seconds : 0f;
                co.waitStep = Time.inFixedStep ? Time.fixedStepCount : Time.fixedStepCount + 1;
                return;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            co.owner.coroutines.Remove(co);
        }

        private static void ResumeCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || go.isAsset) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.coroutines.Count == 0) continue;
                    foreach (Coroutine co in mb.coroutines.ToArray())
                    {
                        if (!co.done && ready(co)) Step(co);
                    }
                }
            }
        }

        // ---- the frame ----

        /// <summary>Runs one frame of <see cref="FrameTime"/> seconds.</summary>
        public static void RunFrame()
        {
            if (pendingLoad != null)
            {
                object load = pendingLoad;
                pendingLoad = null;
                LoadNow(load);
            }
            Time.BeginFrame(FrameTime);
            UpdateInput();
            UpdateUI();
            RunStarts();
            while (Time.NextFixedStep())
            {
                ForEachBehaviour("FixedUpdate");
                SimulatePhysics();
                ResumeCoroutines(co => co.waitingOn is WaitForFixedUpdate && co.waitStep <= Time.fixedStepCount);
                Time.EndFixedStep();
            }
            RunStarts();
            ForEachBehaviour("Update");
            ResumeCoroutines(co => co.waitFrame < Time.frameCount && (co.waitingOn == null
                || (co.waitingOn is WaitForSeconds && Time.time >= co.resumeAt)
                || (co.waitingOn is Coroutine other && other.done)));
            UpdateAnimators();
            ForEachBehaviour("LateUpdate");
            UpdateAudio();
            for (int i = 0; i < pendingDestroy.Count; i++)
            {
                if (Time.time < pendingDestroy[i].at) continue;
                Object obj = pendingDestroy[i].obj;
                pendingDestroy.RemoveAt(i--);
                DestroyNow(obj);
            }
        }

        private static void RunStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (GameObject go in objects.ToArray())
                {
                    if (go.destroyed || go.isAsset || !go.activeInHierarchy) continue;
                    foreach (Component c in go.components.ToArray())
                    {
                        if (c is MonoBehaviour mb && !mb.started && mb.awoken && mb.isActiveAndEnabled)
                        {
                            mb.started = true;
                            any = true;
                            Messages.Send(mb, "Start");
                        }
                    }
                }
                if (!any) return;
            }
        }

        private static void ForEachBehaviour(string message)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || go.isAsset || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.started && mb.isActiveAndEnabled) Messages.Send(mb, message);
                }
            }
        }
    }
}
