/*
 * Casts a ray each frame along the wind direction; Physics2D.RaycastAll orders hits by distance,
 * so light players are pushed until the first heavy player or non-player hit blocks the draft, and
 * light players beyond that point get Unwind. The blocker's distance sets the draft particles'
 * lifetime, so the visible stream ends there. Inspector changes to direction or upsideDown are
 * caught by comparing with cached copies, which reorients the blower before the cast.
 */
using System;
using UnityEngine;

[AddComponentMenu ("Goroons/Wind Manager")]
public class WindManager : MonoBehaviour {
  // all directions
  public enum Directions {
    Right = 2,
    Left = 3
  }
  public Transform blower;
  public ParticleSystem draft;
  public LayerMask interactiveLayers;
  public Directions direction = Directions.Right;
  private Directions currentDirection = Directions.Right;
  private Vector3 windDirection = Vector3.zero;
  public bool upsideDown;
  /// <summary>
  /// Starts false, so a blower set upsideDown in the Inspector is flipped on the first UpdateWind
  /// call from Start.
  /// </summary>
  private bool lastUpsideDown;
  [Range (1, 2)]
  public float windLimiter = 1.5f;
  [Range (1, 10)]
  public float windForce = 5f;

  void Start () {
    currentDirection = direction;
    WindDirection ();
    UpdateWind (true);
  }

  void WindDirection () {
    switch (direction) {
      case Directions.Right:
        windDirection = Vector3.right;
        blower.localScale = new Vector3 (1, 1, 1);
        if (upsideDown) {
          transform.Find ("ShadowSprite").GetComponent <SpriteRenderer> ().enabled = false;
          blower.localScale = new Vector3 (-1, 1, 1);
        }
        break;
      case Directions.Left:
        windDirection = -Vector3.right;
        blower.localScale = new Vector3 (-1, 1, 1);
        if (upsideDown) {
          transform.Find ("ShadowSprite").GetComponent <SpriteRenderer> ().enabled = false;
          blower.localScale = new Vector3 (1, 1, 1);
        }
        break;
    }
  }

  void Update () {
    UpdateWind (false);
  }

  void UpdateWind (bool warm) {
    if (upsideDown != lastUpsideDown) {
      if (upsideDown) {
        // Rounding before adding the offset lets flipping back restore the integer height, e.g. y
        // 3 becomes 3.22, then 3 again.
        transform.position = new Vector3 (transform.position.x, Mathf.RoundToInt (transform.position.y) + .22f, transform.position.z);
        transform.rotation = Quaternion.Euler (0, 0, 180);
      } else {
        transform.position = new Vector3 (transform.position.x, Mathf.RoundToInt (transform.position.y), transform.position.z);
        transform.rotation = Quaternion.identity;
        transform.Find ("ShadowSprite").GetComponent <SpriteRenderer> ().enabled = true;
      }

      WindDirection ();
      lastUpsideDown = upsideDown;
    }


    if (currentDirection != direction) {
      currentDirection = direction;
      WindDirection ();
    }

    RaycastHit2D [] hits = Physics2D.RaycastAll (transform.position, windDirection, 100, interactiveLayers);
    if (hits.Length > 0) {
      float hitFirstDistance = -1;
      Vector3 hitFirstPoint = Vector3.zero;
      //Find where to stop the wind
      int currentPlayer = 1;
      // currentPlayer numbers pushed players from 1 in hit order, so the nearest light player gets
      // 1; hitFirstDistance of -1 means no blocker found yet.
      foreach (var hit in hits) {
        Transform current = hit.transform;
        if (current.CompareTag ("Player")) {
          if (!current.GetComponent <Transformation> ().IsHeavy) {
            int direction = 1;
            if (currentDirection == Directions.Left) {
              direction = -1;
            }
            if (hitFirstDistance == -1) {
              current.GetComponent <PlayerMovement> ().WindPush (windForce, direction, currentPlayer);
              currentPlayer++;
            } else {
              current.GetComponent <PlayerMovement> ().Unwind ();
            }
          } else if (hitFirstDistance == -1) {
            current.GetComponent <PlayerMovement> ().Unwind ();
            hitFirstDistance = hit.distance;
            hitFirstPoint = hit.point;
          }
        } else if (hitFirstDistance == -1) {
          hitFirstDistance = hit.distance;
          hitFirstPoint = hit.point;
        }
      }
      // Only light players hit: nothing blocks the draft, as when nothing is hit.
      if (hitFirstDistance == -1) {
        hitFirstDistance = 30;
      }
      var mainD = draft.main;
      // Floored distance over twice windLimiter, e.g. a blocker 7.6 units away with windLimiter
      // 1.5 gives 7 / 3 ≈ 2.33 seconds.
      mainD.startLifetime = Mathf.Floor (hitFirstDistance) / (windLimiter * 2);
    } else {
      float pushInfinity = 30;
      var mainD = draft.main;
      mainD.startLifetime = Mathf.Floor (pushInfinity) / (windLimiter * 2);
    }
    // Only the call from Start clears and restarts the particles so the first lifetime takes
    // effect.
    if (warm) {
      draft.Stop ();
      draft.Clear ();
      draft.Play ();
    }
  }
}
