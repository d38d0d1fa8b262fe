using UnityEngine;
using System.Collections;

[AddComponentMenu ("Utility/Shadow System")]
public class ShadowSystem : MonoBehaviour {
  // variables
  private SpriteRenderer shadow;
  /// <summary>
  /// Read only in Awake, so it must be set before the object wakes. Changing it later does not
  /// re-enable the shadow.
  /// </summary>
  public bool noShadow;
  private Transform shadowT;
  private Transform thisT;
  private Vector3 lastPosition = Vector3.zero;
  private float newHeight;
  private float newDepth;
  private float diffHeight;
  private float originalAlpha;
  /// <summary>
  /// Alpha = originalAlpha * (newHeight + 0.8 - y) / 0.8. For example, a shadow 0.4 below the
  /// object gets half the original alpha, and one 0.8 below gets zero.
  /// </summary>
  private float fadeDistance = 0.8f;
  private bool animating;
  /// <summary>
  /// Never cleared, so the death animation runs at most once per object.
  /// </summary>
  private bool dead;

  // get if object moved
  private bool Moved { 
    get { 
      // lastPosition is only updated in SetNewPosition, so the shadow is recalculated only on
      // frames where this object moved.
      return thisT.position != lastPosition;
    }
  }

  // Use this for initialization
  void Awake () {
    // get the shadow
    shadow = transform.Find ("ShadowSprite").GetComponent <SpriteRenderer> ();
    // transform of this gameObject
    thisT = transform;
    // if this object have no shadow, disable shadow sprite
    if (noShadow) {
      // With noShadow set, shadowT stays null; every other method checks noShadow before using it.
      shadow.enabled = false;
    } else {
      // shadow transform
      shadowT = shadow.transform;
      // set shadow parent to null
      shadowT.SetParent (null);
      // set distance from object to shadow
      diffHeight = shadowT.position.y - thisT.position.y;
      // set initial new height
      newHeight = shadowT.position.y;
      // set new depth
      newDepth = shadowT.position.z;
      // set original alpha
      originalAlpha = shadow.color.a;
    }
  }

  /// <summary>
  /// The shadow is unparented in Awake, so it does not follow the object on its own and is placed
  /// here each frame after movement.
  /// </summary>
  void LateUpdate () {
    // if moved, set new height, new position and change alpha
    if (Moved && !noShadow) {
      // find the new height for shadow
      FindNewHeight ();
      // set a new position for shadow
      SetNewPosition ();
      // change the alpha
      ChangeCurrentAlpha ();
    }
  }

  // find new height of shadow
  void FindNewHeight () {
    // set shadow to default depth
    newDepth = 0;
    // create the raycast hits based on last platform position
    RaycastHit2D [] hits = Physics2D.RaycastAll (thisT.position, -Vector3.up, 10);
    // if there are any hits
    if (hits.Length > 1) {
      // for each raycast hit
      foreach (var hit in hits) {
        // if raycast hit is not null and is different from this object (which should be impossible)
        if (hit && !hit.transform.IsChildOf (thisT)) {
          // first consider able to update
          bool updated = true;
          // set a plataform position based on actualy point
          float platH = hit.point.y + 0.5f;
          // for all players
          if (hit.transform.CompareTag ("Player")) {
            // get transformation reference
            Transformation tr = hit.transform.GetComponent <Transformation> ();
            // get movement reference
            var move = hit.transform.GetComponent <PlayerMovement> ();
            // check if is a bridge and is active
            if (tr.MorphMode != Transformation.MorphModes.Bridge || move.State != PlayerMovement.MorphState.Active) {
              // Another player only counts as ground when it is an active bridge. Any other player
              // below sends the shadow back to one unit under this object.
              updated = false;
            } else {
              // set shadow new depth
              newDepth = -1.1f;
            }
            // if is possible to update, need a recheck, because bridges are weird
            if (updated) {
              // update plataform position
              platH = Mathf.CeilToInt (hit.point.y);
            }
          }
          // if the player can't update, then check if diffreces are big
          if (Mathf.Abs (hit.transform.position.y - thisT.position.y) < 0.5f) {
            // Anything within half a unit of this object's height is not used as ground, and the
            // default height applies instead.
            updated = false;
          }
          // if not done any update, return to default height
          if (!updated) {
            newHeight = thisT.position.y - 1;
            // Only the first hit not belonging to this object decides; later hits are never read.
            return;
          }
          // else update the platform position
          newHeight = platH + diffHeight;
          // Example: a hit at y=2.3 gives platH=2.8 (3 for a bridge), plus the offset diffHeight
          // measured in Awake.
          return;
        }
      }
    } else {
      // create a big distance from player if there are nod platform under
      newHeight = -10;
    }
  }

  // set new position of shadow
  void SetNewPosition () {
    // get position
    Vector3 position = new Vector3 (thisT.position.x, newHeight, newDepth);
    // set shadow position
    shadowT.position = position;
    // save lasposition
    lastPosition = thisT.position;
  }

  // change alpha based on far away
  void ChangeCurrentAlpha () {
    // set fading alpha
    Color newAlpha = new Color (1, 1, 1, originalAlpha * (newHeight + fadeDistance - thisT.position.y) / fadeDistance);
    // change alpha
    shadow.color = newAlpha;
  }

  /// <summary>
  /// Ignored while any shadow animation runs. The shadow shrinks to zero width over half the
  /// duration, then grows back over the other half.
  /// </summary>
  public void MorphEffect (float duration = 1f) {
    // to not break some important things
    if (animating || noShadow) return;
    // define animating
    animating = true;
    // start morph animation
    StartCoroutine (MorphAnimation (duration));
  }

  /// <summary>
  /// Progress is elapsed time divided by half the duration, so a duration of 1 gives 0.5 s per
  /// half. Only x is scaled; y and z are forced to 1.
  /// </summary>
  private IEnumerator MorphAnimation (float duration) {
    // half duration
    float halfDuration = duration / 2;
    // set time
    float time = Time.time + halfDuration;
    // set scale percentage
    float scalePercentage = 0;
    // save start scale
    var startScale = shadowT.localScale;
    // while not finish duration
    while (scalePercentage < 1) {
      // get scale percentage
      scalePercentage = ((Time.time + halfDuration) - time) / halfDuration;
      // get scale value
      float scaleValue = Mathf.Lerp (1, 0, scalePercentage);
      // set new scale
      var newScale = new Vector3 (scaleValue * startScale.x, 1, 1);
      // change scale
      shadowT.localScale = newScale;
      // wait
      yield return new WaitForEndOfFrame ();
    }
    // set scale percentage back to zero
    scalePercentage = 0;
    // reset time
    time = Time.time + halfDuration;
    // change scale to morph
    shadowT.localScale = new Vector3 (0, 1, 1);
    // while not finish duration
    while (scalePercentage < 1) {
      // get scale percentage
      scalePercentage = ((Time.time + halfDuration) - time) / halfDuration;
      // get scale value
      float scaleValue = Mathf.Lerp (0, 1, scalePercentage);
      // set new scale
      var newScale = new Vector3 (scaleValue * startScale.x, 1, 1);
      // change scale
      shadowT.localScale = newScale;
      // wait
      yield return new WaitForEndOfFrame ();
    }
    // back to default scale
    shadowT.localScale = new Vector3 (startScale.x, 1, 1);
    // finish animation
    animating = false;
  }

  /// <summary>
  /// Stops a running MorphEffect. Setting animating blocks new morphs until the death ends.
  /// </summary>
  public void DeathEffect (float duration = 1f, string newName = null) {
    // to not break some important things
    if (dead || noShadow) return;
    // define animating
    animating = true;
    dead = true;
    StopAllCoroutines ();
    // start morph animation
    StartCoroutine (DeathAnimation (duration, newName));
  }

  /// <summary>
  /// The shadow width follows the x scale of a bone under the child Animator, "Bone001" by default,
  /// and ends at zero. Duration is multiplied by the bone's x scale (startScale.x cancels), so 1 s
  /// with scale 0.5 gives 0.5 s.
  /// </summary>
  private IEnumerator DeathAnimation (float duration, string newName) {
    // default name
    string animatorChild = "Bone001";
    // if receive custom name
    if (newName != null) {
      // save name
      animatorChild = newName;
    }
    // save scaled object transform
    var scaledObj = GetComponentInChildren <Animator> ().transform.Find (animatorChild);
    // if equal default name, then save animator object transform
    if (animatorChild == GetComponentInChildren <Animator> ().transform.name) {
      // When the name matches the Animator object itself, Find would only search its children, so
      // the Animator transform is used instead.
      scaledObj = GetComponentInChildren <Animator> ().transform;
    }
    // set scale percentage
    float scalePercentage = 0;
    // save start scale
    var startScale = shadowT.localScale;
    // set duration based on start scale and bone scale
    duration *= (startScale.x * scaledObj.localScale.x / startScale.x);
    // set time
    float time = Time.time + duration;
    // while not finish duration
    while (scalePercentage < 1) {
      // get scale percentage
      scalePercentage = ((Time.time + duration) - time) / duration;
      // get scale value
      float scaleValue = scaledObj.localScale.x;
      // set new scale
      var newScale = new Vector3 (scaleValue * startScale.x, 1, 1);
      // change scale
      shadowT.localScale = newScale;
      // wait
      yield return new WaitForEndOfFrame ();
    }
    // go to final scale
    shadowT.localScale = new Vector3 (0, 1, 1);
    // finish animation
    animating = false;
  }
}
