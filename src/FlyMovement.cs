/*
 * Moves a flying enemy back and forth between its starting position and a Bound transform, pausing
 * at each end. MoveCheck picks the endpoint for the current direction, records the leg's start and
 * length, clears moving and starts RotationCheck. RotationCheck waits pauseDuration, turning the
 * model unless told not to, then sets moving and restarts the timer. Update interpolates along the
 * leg while moving, calls MoveCheck at the end of a leg, turns back early when a probe ahead hits
 * anything but a player or proxy, and kills players it touches.
 */
using UnityEngine;

[AddComponentMenu("Enemy/Fly Movement")]
public class FlyMovement : MonoBehaviour
{
    /// <summary>
    /// When set, RotationCheck still pauses but leaves the model's rotation alone; faceBackwards
    /// forces it on.
    /// </summary>
    public bool pauseAndDontRotate;
    public bool faceBackwards;
    public Transform bound;
    [Range(1f, 10f)]
    public float moveDuration = 2f;
    [Range(0.5f, 2f)]
    public float pauseDuration = 1f;
    
    private GameObject gO;
    private int layer;

    public Transform model;

    private int directionInput;
    private float movementMagnitude = 1f;
    private bool moving;
    private int lastDirection;
    private float startTime;
    private float currMoveDuration = 0.8f;

    private Vector3 newPosition;
    private Vector3 oldPosition;
    /// <summary>
    /// bounds[0] is the start position and bounds[1] the Bound's position, both fixed in Start;
    /// boundsMagnitude is the distance between them.
    /// </summary>
    private Vector3[] bounds;
    private float boundsMagnitude;

    // Start is called before the first frame update
    void Start()
    {
        gO = gameObject;
        if (model == null) { model = GetComponentInChildren<Animator>().transform; }
        if (faceBackwards)
        {
            pauseAndDontRotate = true;
            model.rotation = Quaternion.Euler(0, 140, 0);
        }
        layer = gO.layer;
        
        if (bound == null) { bound = transform.Find("Bound"); }
        bounds = new Vector3[2];
        bounds[0] = transform.position;
        bounds[1] = bound.position;
        // The Bound is hidden once its position is read, so it serves only as a marker.
        bound.gameObject.SetActive(false);
        boundsMagnitude = (bounds[0] - bounds[1]).magnitude;
        directionInput = 1;
        // With directionInput 1 the first leg heads to bounds[1].
        MoveCheck(true);
    }

    // Update is called once per frame
    void Update()
    {
        if (moving)
        {
            if (currMoveDuration != moveDuration)
            {
                currMoveDuration = moveDuration;
            }
            // Duration scales with the leg's share of the full path, keeping speed constant: with
            // bounds 4 apart, moveDuration 2 and a 2-unit leg, the leg takes 1 s and i is 0.5
            // after 0.5 s.
            float i = (Time.time - startTime) / (currMoveDuration * (movementMagnitude / boundsMagnitude));
            if (lastDirection != 0)
            {
                if (newPosition != oldPosition)
                {
                    transform.position = LinearBezierPoint(i, oldPosition, newPosition);
                }
                // End of movement
                if (i >= 1)
                {
                    // Snaps x and y to whole units so the next leg starts on the grid.
                    transform.position = new Vector3(Mathf.RoundToInt(transform.position.x), Mathf.RoundToInt(transform.position.y), transform.position.z);
                    if (lastDirection != 0)
                    {
                        MoveCheck(true);
                    }
                    else
                    {
                        newPosition = Vector3.zero;
                    }
                }
                Vector2 v = new Vector2(0.1f, 0.1f);
                // Layer 2 is Unity's built-in Ignore Raycast layer, which the default OverlapBox
                // mask skips, so the probe cannot hit the fly itself; the layer is restored right
                // after.
                gO.layer = 2;
                Collider2D c = Physics2D.OverlapBox(transform.position + ((newPosition - oldPosition).normalized * 0.5f), v, 0f);
                gO.layer = layer;
                if (c != null)
                {
                    if (c.transform.CompareTag("Player"))
                    {
                        // A player found by the probe dies only within 0.9 units.
                        if (Vector3.Distance(c.transform.position, transform.position) < 0.9f)
                        {
                            c.GetComponent<PlayerMovement>().Dead();
                        }
                    }
                    else if (c.transform.CompareTag("Proxy"))
                    {
                        // No turn around and wait
                        return;
                    }
                    else
                    {
                        // Any other obstacle ends the leg where the fly is and sends it toward the
                        // other endpoint.
                        MoveCheck(true);
                    }
                    // Any probe hit skips the body-overlap check for this frame.
                    return;
                }
                Collider2D[] overlappingColliders = Physics2D.OverlapBoxAll(transform.position, new Vector2(0.6f, 0.8f), 0);
                foreach (Collider2D collider in overlappingColliders)
                {
                    if (collider.transform.CompareTag("Player"))
                    {
                        collider.transform.GetComponent<PlayerMovement>().Dead();
                    }
                } 
            }
        }
    }

    /// <summary>
    /// roundToInt starts the new leg from the nearest whole-unit x and y. directionInput flips at
    /// the end, so consecutive calls alternate endpoints, and moving stays false until
    /// RotationCheck finishes.
    /// </summary>
    private void MoveCheck(bool roundToInt)
    {
        lastDirection = directionInput;

        if (lastDirection == -1)
        {
            newPosition = bounds[0];
        }
        else
        {
            newPosition = bounds[1];
        }
        
        if (roundToInt)
        {
            oldPosition = new Vector3(Mathf.RoundToInt(transform.position.x), Mathf.RoundToInt(transform.position.y), transform.position.z);
        }
        else { oldPosition = transform.position; }
        // Leg length, which Update divides by boundsMagnitude to scale the duration.
        movementMagnitude = (newPosition - oldPosition).magnitude;
        moving = false;
        StartCoroutine(RotationCheck());
        directionInput = -directionInput;
    }

    private System.Collections.IEnumerator RotationCheck()
    {
        // Turns by the sign of the leg's x change: negative to yaw 220, positive to 140; a purely
        // vertical leg keeps the current rotation.
        float direction = (newPosition.x - oldPosition.x);
        float timer = Time.time + pauseDuration;
        Quaternion currentRotation = model.rotation;
        Quaternion targetRotation = currentRotation;
        if (direction < 0f)
        {
            targetRotation = Quaternion.Euler(0, 140 + 80, 0);
        }
        else if (direction > 0f)
        {
            targetRotation = Quaternion.Euler(0, 140, 0);
        }
        while (timer > Time.time)
        {
            // Elapsed fraction of the pause: with pauseDuration 1, 0.5 s in gives 0.5.
            float rotationPercentage = ((Time.time + pauseDuration) - timer) / pauseDuration;
            if (!pauseAndDontRotate)
            {
                model.rotation = Quaternion.Lerp(currentRotation, targetRotation, rotationPercentage);
            }
            yield return new WaitForEndOfFrame();
        }
        moving = true;
        startTime = Time.time;
        yield return null;
    }

    Vector3 LinearBezierPoint(float t, Vector3 p0, Vector3 p1)
    {
        return p0 + t*(p1 - p0);
    }

    void OnDrawGizmos()
    {
        // Drawn only outside play mode, as Bound is deactivated in Start; the sphere radius is
        // half the Bound's x scale.
        if (!Application.isPlaying)
        {
            if (bound == null) { bound = transform.Find("Bound"); }
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(bound.position, bound.localScale.x / 2);
            Gizmos.color = Color.green;
            Gizmos.DrawLine(transform.position, bound.position);
        }
    }
}
