// Stand-in for the Unity engine's Shader, Material and MaterialPropertyBlock. Not the engine: no
// shader runs; a material is a named shader plus a store of property values, kept by property id
// (Shader.PropertyToID maps each name to one stable id, so materials and property blocks agree). What a
// project shader does to the sprites it draws is given by the host (Shader.DefineSpriteLook).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        private Shader()
        {
        }

        /// <summary>The shader of that name: every name gives one (the project's shaders are not read).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!byName.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                byName[name] = shader;
            }
            return shader;
        }

        internal Func<SpriteRenderer, string, string> spriteLook;

        /// <summary>
        /// Says what the project's shader <paramref name="name"/> does to a sprite it draws (the project's shader
        /// files are not read): <paramref name="look"/> gets the renderer and its plain screen line and returns the
        /// line as drawn, or null where nothing of the sprite shows. For the host.
        /// </summary>
        public static void DefineSpriteLook(string name, Func<SpriteRenderer, string, string> look) => Find(name).spriteLook = look;

        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }
            return id;
        }
    }

    /// <summary>Property values by id, as a material or a property block holds them.</summary>
    internal sealed class PropertyStore : ICopiedOnInstantiate
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Set(int id, object value) => values[id] = value;
        public bool Has(int id) => values.ContainsKey(id);

        public void CopyFrom(PropertyStore other)
        {
            values.Clear();
            if (other == null) return;
            foreach (KeyValuePair<int, object> pair in other.values) values[pair.Key] = pair.Value;
        }

        public object CopyWith(Func<object, object> remap)
        {
            var copy = new PropertyStore();
            copy.CopyFrom(this);
            return copy;
        }
    }

    public class Material : Object
    {
        internal readonly PropertyStore properties = new PropertyStore();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            properties.CopyFrom(source.properties);
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }

        public bool HasProperty(int nameID) => properties.Has(nameID);

        public void SetFloat(string propertyName, float value) => SetFloat(Shader.PropertyToID(propertyName), value);
        public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
        public void SetColor(string propertyName, Color value) => properties.Set(Shader.PropertyToID(propertyName), value);
        public float GetFloat(string propertyName) => properties.values.TryGetValue(Shader.PropertyToID(propertyName), out object v) && v is float f ? f : 0f;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore properties = new PropertyStore();

        public bool isEmpty => properties.values.Count == 0;

        public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
        public void SetColor(int nameID, Color value) => properties.Set(nameID, value);
        public float GetFloat(int nameID) => properties.values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public Color GetColor(int nameID) => properties.values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
    }
}
