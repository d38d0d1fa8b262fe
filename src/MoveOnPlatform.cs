using UnityEngine;

[AddComponentMenu ("Utility/Adapt Position to Platform")]
public class MoveOnPlatform : MonoBehaviour {
  // the move amount to adapt to different plataforms
  [SerializeField]
  private Vector3 moveAmount = Vector3.zero;
  // the plataform we want
  [SerializeField]
  private RuntimePlatform thePlatform = RuntimePlatform.Android;

  void Awake () {
    // The offset is applied once in Awake, and the component then removes itself, so it is never
    // added twice.
    if (Application.platform == thePlatform) {
      transform.position += moveAmount;
      // we do not need it anymore so lets destroy this component
      Destroy (this);
    }
  }

}
