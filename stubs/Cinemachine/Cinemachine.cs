// Stand-ins for the camera package's types that the scripts use (Cinemachine): the brain, the
// virtual camera base, and the Timeline shot clip and mixer. No camera is driven.
using UnityEngine;
using UnityEngine.Playables;

namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour { }

    public class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public string Name { get { return name; } }
    }
}

namespace Cinemachine.Timeline
{
    public sealed class CinemachineShot : PlayableAsset
    {
        public ExposedReference<CinemachineVirtualCameraBase> VirtualCamera;
    }

    public sealed class CinemachineMixer : PlayableBehaviour { }
}
