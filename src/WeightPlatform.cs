using System.Collections.Generic;
using System.Linq;
using NDream.AirConsole;
using UnityEngine;

[AddComponentMenu ("Goroons/Weight Platform")]
public class WeightPlatform : MonoBehaviour {
  [Header ("Horizontal Size")]
  // variables
  int size = 2;
  bool moving;
  bool stop;
  Vector3 origin = Vector3.zero;
  Vector3 destination = Vector3.zero;
  public float moveDuration = .2f;
  private float currMoveDuration = .2f;
  /// <summary>
  /// Distance from origin to destination. It scales both the travel time and the startTime
  /// rebasing.
  /// </summary>
  float movementMagnitude = 1;
  float startTime;
  float timer;
  List <Transformation> characters = new List <Transformation> ();

  void Start () {
    currMoveDuration = moveDuration;
    var list = new List <GameObject> ();
    foreach (var ch in GameObject.FindGameObjectsWithTag ("Player")) {
      list.Add (ch);
    }
    // Sorted by name so the character order does not depend on scene search order.
    list = list.OrderBy (go => go.name).ToList ();
    foreach (var ch in list) {
      characters.Add (ch.GetComponent <Transformation> ());
    }

    // SetSize always succeeds; origin is the position at Start.
    if (SetSize (transform)) {
      origin = transform.position;
      SetMaxDistance ();
    }
  }

  /// <summary>
  /// Destination is the surface below, rounded to the nearest half unit and never above origin. For
  /// example, a hit at y=1.2 gives round(3.4)/2 = 1.5.
  /// </summary>
  void SetMaxDistance () {
    // cast origin below the platform
    Vector3 castOrigin = new Vector3 (transform.position.x + size / 2f, transform.position.y - .5f, 0);
    // get hit below the platform
    RaycastHit2D hit = Physics2D.BoxCast (castOrigin, transform.localScale * .8f, 0, -Vector3.up);
    // if have any hit
    if (hit.transform != null) {
      // set distance
      destination.x = transform.position.x;
      // set rounded position
      destination.y = Mathf.Round ((hit.point.y + .5f) * 2f) / 2f;
      // if position is bigger than original
      if (destination.y > origin.y) {
        // set original position
        destination.y = origin.y;
      }
    }

    movementMagnitude = (destination - origin).magnitude;
    // Backdating by one magnitude makes the first Update's percentage exceed 1, so timer starts
    // clamped at 0 and the platform starts at origin.
    startTime = Time.time - movementMagnitude;
  }

  /// <summary>
  /// Runs in FixedUpdate because it uses physics overlap queries.
  /// </summary>
  void CheckPlayers () {
    // only player collision with the platform
    LayerMask mask = 1 << LayerMask.NameToLayer ("Player");
    // add pushable too
    mask += 1 << LayerMask.NameToLayer ("Pushable");
    // get players on platform
    var hits = Physics2D.OverlapBoxAll (transform.position + Vector3.right * (size / 2f) + Vector3.up, new Vector3 (size / 1.5f, .25f, 1), 0, mask);
    // if there are any player on it
    if (hits.Length > 0) {
      // save any count
      int playersActivated = 0;
      // for each character
      foreach (var ch in characters) {
        // if is on weight state
        if (ch.MorphMode == Transformation.MorphModes.Weight) {
          // add player
          playersActivated++;
        }
      }
      // The platform can only sink if at least size characters are in weight mode anywhere in the
      // level.
      if (playersActivated >= size) {
        // restart count
        playersActivated = 0;
        // for each hit
        foreach (var hit in hits) {
          // get transformation
          var tr = hit.transform.GetComponent <Transformation> ();
          // if any player transformation is weight
          if (tr != null && tr.MorphMode == Transformation.MorphModes.Weight) {
            // add plater
            playersActivated++;
          }
        }
        // if player count have the platform size (full)
        if (playersActivated == size) {
          // Sinks only when exactly size weight characters stand on it; fewer set stop instead.
          stop = false;
          // if is not moving
          if (!moving) {
            // reset time direction based on timer value
            startTime = Time.time - timer * currMoveDuration * movementMagnitude;
          }
          // start moving
          moving = true;
        }// if is less than platform size, go back
        else if (playersActivated > 0) {
          // Some weight characters but not enough: Update halts the platform at the next
          // near-whole height.
          if (!stop) {
            stop = true;
          }
        }
      } else if (playersActivated > 0) {
        if (!stop) {
          stop = true;
        }
      } else if (moving) { // if there are a weight player and round 0
        // stop moving and go back
        moving = false;
        // reset end time
        startTime = Time.time - (1 - timer) * currMoveDuration * movementMagnitude;
      }
    }// if is 0 players
    // Turns back once: a later pass would rebase on a stale timer and hold it back.
    else if (timer > 0 && (moving || stop)) {
      // stop moving
      moving = false;
      // stop
      stop = false;
      // reset end time
      startTime = Time.time - (1 - timer) * currMoveDuration * movementMagnitude;
    }
  }

  void Update () {
    if (stop) {
      // A remainder under 0.05 means y is just above a whole unit. The platform is snapped there
      // and held by returning early.
      if (Mathf.Repeat (transform.position.y, 1) < .05f) {
        moving = false;
        // reset end time
        startTime = Time.time - timer * movementMagnitude;
        transform.position = new Vector3 (transform.position.x, Mathf.Round (transform.position.y), transform.position.z);
        return;
      }
    }
    // Percentage of travel
    float percentage = ((Time.time - startTime) / (currMoveDuration * movementMagnitude));

    // Lerp
    if (moving) {
      // Mathf.Lerp clamps the percentage, so timer stays in [0,1]: rising towards destination
      // while moving, falling back to origin otherwise.
      timer = Mathf.Lerp (0, 1, percentage);
    } else {
      timer = Mathf.Lerp (1, 0, percentage);
    }

    // Change position
    transform.position = Vector3.Lerp (origin, destination, timer);
  }

  void FixedUpdate () {
    CheckPlayers ();
  }

  private bool SetSize (Transform t) {
    // Truncated to whole units; an x scale of 2.7 gives size 2, needing two weight characters.
    size = (int) t.localScale.x;
    return true;
  }
}
