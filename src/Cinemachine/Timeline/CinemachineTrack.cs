using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Cinemachine.Timeline
{
    /// <summary>
    /// Defines a track for driving the CinemachineBrain via the Timeline system
    /// </summary>
    [Serializable]
    [TrackClipType(typeof(CinemachineShot))]
    [TrackBindingType(typeof(CinemachineBrain))]
    [TrackColor(0.53f, 0f, 0.08f)]
    public class CinemachineTrack : TrackAsset
    {
        /// <inheritdoc/>
        public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
        {
            // Set a description on the clips so the user will know what vcam we're blending
            foreach (var clip in GetClips())
            {
                // The cast relies on TrackClipType limiting this track to CinemachineShot clips.
                // Any other asset type throws here.
                var shot = (CinemachineShot)clip.asset;
                // An unbound or unresolved reference yields null, and that clip keeps its existing
                // display name.
                var vcam = shot.VirtualCamera.Resolve(graph.GetResolver());
                if (vcam != null)
                    clip.displayName = vcam.Name;
            }
            var mixer = ScriptPlayable<CinemachineMixer>.Create(graph);
            // One mixer input per clip, using the count Timeline passes in.
            mixer.SetInputCount(inputCount);
            return mixer;
        }
    }
}
