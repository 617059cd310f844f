// Stand-in for the Unity engine's renderer output: nothing is drawn; each visible thing describes itself
// in one line of text, and the host prints those lines as the screen. Not the engine.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>A component that shows on the textual screen: a text, image, sprite, line, light or sound.</summary>
    internal interface IScreenItem
    {
        /// <summary>What it shows now, or null when it shows nothing (hidden, transparent, silent).</summary>
        string Describe();

        /// <summary>Its sorting order, or another order that places it among the rest.</summary>
        int Order { get; }
    }

    public static class ScreenText
    {
        public static string Path(Transform t)
        {
            var parts = new List<string>();
            for (; t != null; t = t.parent) parts.Add(t.gameObject.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        internal static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        internal static string F(Vector2 v) => $"({F(v.x)}, {F(v.y)})";
        internal static string F(Color c) => $"rgba({F(c.r)}, {F(c.g)}, {F(c.b)}, {F(c.a)})";

        /// <summary>One line per visible thing in the loaded scenes, whose path holds <paramref name="filter"/>.</summary>
        public static string Capture(string filter = null)
        {
            var sb = new StringBuilder();
            foreach (Component c in PlayerLoop.SceneObjects<Component>(false))
            {
                if (!(c is IScreenItem item)) continue;
                string what = item.Describe();
                if (what == null) continue;
                string path = Path(c.transform);
                if (!string.IsNullOrEmpty(filter) && !path.Contains(filter)) continue;
                sb.Append(path).Append(": ").Append(what).Append(" order ").Append(item.Order).AppendLine();
            }
            return sb.ToString();
        }
    }
}
