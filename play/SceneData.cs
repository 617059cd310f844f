// What a scene or prefab file holds: serialized field values, set here by name as the editor would.
using System;
using System.Reflection;
using UnityEngine;

namespace TopDown.Play
{
    public static class SceneData
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Sets the serialized field <paramref name="field"/> of <paramref name="target"/>.</summary>
        public static T Set<T>(this T target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, Flags | BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value);
                return target;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>A new object under <paramref name="parent"/>, at a local position.</summary>
        public static GameObject Child(Transform parent, string name, Vector2 localPosition = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }
    }
}
