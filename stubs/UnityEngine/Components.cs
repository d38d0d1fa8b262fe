// Stand-ins for Unity's built-in components and assets that only keep what the scripts set on them
// (no drawing, no sound, no animation clips): Animator, AnimatorStateInfo, AudioClip, AudioSource,
// ParticleSystem, Material, Renderer, SpriteRenderer, SkinnedMeshRenderer, Camera, UI.Image and
// Playables.PlayableDirector; GL and Gizmos, which draw nothing; and the editor attributes
// AddComponentMenu, ExecuteInEditMode, RequireComponent, SerializeField, Range, Header and Space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        string playedState;
        int playedFrame = -1;

        public void SetInteger(string name, int value) { parameters[name] = value; }
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public void SetFloat(string name, float value) { parameters[name] = value; }
        public bool GetBool(string name) { return parameters.TryGetValue(name, out object v) && (bool)v; }
        public float GetFloat(string name) { return parameters.TryGetValue(name, out object v) ? (float)v : 0; }

        /// <summary>Starts a state; with no clips it counts as that state until the next frame.</summary>
        public void Play(string stateName) { playedState = stateName; playedFrame = Engine.frame; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // layerIndex is ignored here, whereas Unity keeps a separate state for each layer.
            return new AnimatorStateInfo { state = playedFrame == Engine.frame ? playedState : null };
        }
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public bool IsName(string name) { return state != null && (name == state || name == "Base." + state); }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float volume = 1;
        public AudioClip clip;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, unlike Unity, where it turns false once a clip that
        /// doesn't loop has ended.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;
            public MinMaxCurve startLifetime { get { return system.startLifetime; } set { system.startLifetime = value; } }
            public int maxParticles { get { return system.maxParticles; } set { system.maxParticles = value; } }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        MinMaxCurve startLifetime = 5;
        int maxParticles = 1000;

        public MainModule main { get { return new MainModule { system = this }; } }
        /// <summary>
        /// Play, Stop and Clear do nothing here, while Unity emits and removes particles.
        /// </summary>
        public void Play() { }
        public void Stop() { }
        public void Clear() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Color color { set { SetColor("_Color", value); } }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public float GetFloat(string name) { return properties.TryGetValue(name, out object v) ? (float)v : 0; }
        public Color GetColor(string name) { return properties.TryGetValue(name, out object v) ? (Color)v : Color.white; }
        /// <summary>
        /// Always true here, and nothing is set up for drawing.
        /// </summary>
        public bool SetPass(int pass) { return true; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] materials = new Material[0];

        public Material material
        {
            // Unity gives each renderer its own copy of the material the first time material is
            // read; here it is materials[0] itself, the same object sharedMaterial gives.
            get { return materials.Length > 0 ? materials[0] : null; }
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        public Material sharedMaterial { get { return material; } }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
    }

    public class SkinnedMeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    public static class GL
    {
        public const int LINES = 1;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SpaceAttribute : Attribute { public SpaceAttribute(float height) { } }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
    }
}

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour
    {
        // Not a MonoBehaviour, so no Update reaches it: the time is read off the game clock since Play.
        float playStart = -1;

        /// <summary>Length of the timeline; the host sets it, as the timeline asset would.</summary>
        public double duration { get; set; }
        public double time { get { return playStart < 0 ? 0 : Math.Min(duration, Time.time - playStart); } }
        public void Play() { if (playStart < 0) playStart = Time.time; }
    }
}
