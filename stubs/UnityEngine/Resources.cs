// Stand-in for Unity's Resources.Load: reads Resources/<name>.json beside the program into a
// prefab template (tag, layer, components with their field values) that is not in the scene.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object Load(string path)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file)) return null;
            JObject json = JObject.Parse(File.ReadAllText(file));
            // Each call builds a new template, so two loads of one path give two different
            // objects, while Unity returns the same loaded asset again.
            var prefab = new GameObject(path, true);
            prefab.tag = (string)json["tag"] ?? prefab.tag;
            prefab.layer = json["layer"]?.Type == JTokenType.String ? LayerMask.NameToLayer((string)json["layer"]) : (int?)json["layer"] ?? 0;
            var components = (JArray)json["components"] ?? new JArray();
            foreach (JObject entry in components)
            {
                var c = (Component)Activator.CreateInstance(FindType((string)entry["type"]), true);
                c.gameObject = prefab;
                prefab.components.Add(c);
            }
            for (int i = 0; i < components.Count; i++)
            {
                Component c = prefab.components[i + 1];
                foreach (JProperty p in ((JObject)components[i]).Properties().Where(p => p.Name != "type"))
                    SetMember(prefab, c, p.Name, p.Value);
            }
            return prefab;
        }

        static Type FindType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .First(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
        }

        static void SetMember(GameObject prefab, Component c, string name, JToken value)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = c.GetType().GetField(name, all);
            Type type = field.FieldType;
            object v;
            if (type == typeof(AudioClip)) v = new AudioClip { name = (string)value };
            else if (typeof(Component).IsAssignableFrom(type)) v = prefab.components.First(x => x.GetType().Name == (string)value);
            else v = value.ToObject(type);
            field.SetValue(c, v);
        }
    }
}
