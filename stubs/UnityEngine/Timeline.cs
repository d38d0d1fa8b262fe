// Stand-ins for Unity's Playables and Timeline types that the camera track uses: a graph with no table
// of exposed references (a reference resolves to its default), script playables with an input count,
// tracks with clips, and the track attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public interface IExposedPropertyTable { }

    public struct ExposedReference<T> where T : Object
    {
        public Object defaultValue;

        /// <summary>With no table of exposed references, the reference is its default value.</summary>
        public T Resolve(IExposedPropertyTable resolver) { return defaultValue as T; }
    }

    /// <summary>A graph outside a director: it has no table of exposed references.</summary>
    public struct PlayableGraph
    {
        public IExposedPropertyTable GetResolver() { return null; }
    }

    internal class PlayableHandle
    {
        internal int inputCount;
    }

    public struct Playable
    {
        internal PlayableHandle handle;
        public int GetInputCount() { return handle.inputCount; }
    }

    public class PlayableBehaviour { }

    public class PlayableAsset : Object { }

    public struct ScriptPlayable<T> where T : PlayableBehaviour, new()
    {
        PlayableHandle handle;

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0)
        {
            return new ScriptPlayable<T> { handle = new PlayableHandle { inputCount = inputCount } };
        }

        public void SetInputCount(int value) { handle.inputCount = value; }
        public static implicit operator Playable(ScriptPlayable<T> playable) { return new Playable { handle = playable.handle }; }
    }
}

namespace UnityEngine.Timeline
{
    using UnityEngine.Playables;

    public class TimelineClip
    {
        public Object asset { get; set; }
        public string displayName { get; set; }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        readonly List<TimelineClip> clips = new List<TimelineClip>();

        public IEnumerable<TimelineClip> GetClips() { return clips; }

        public TimelineClip CreateClip<T>() where T : PlayableAsset, new()
        {
            var clip = new TimelineClip { asset = new T(), displayName = typeof(T).Name };
            clips.Add(clip);
            return clip;
        }

        public abstract Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TrackClipTypeAttribute : Attribute { public TrackClipTypeAttribute(Type clipClass) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TrackBindingTypeAttribute : Attribute { public TrackBindingTypeAttribute(Type type) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TrackColorAttribute : Attribute { public TrackColorAttribute(float r, float g, float b) { } }
}
