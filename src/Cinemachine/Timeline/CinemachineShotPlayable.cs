/*
 * Sealed PlayableBehaviour whose only state is a public virtual camera reference.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Cinemachine.Timeline
{
    sealed class CinemachineShotPlayable : PlayableBehaviour
    {
        public CinemachineVirtualCameraBase VirtualCamera;
    }
}
