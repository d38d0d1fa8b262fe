/*
 * Moves a walking enemy one unit at a time along x, interpolating from oldPosition to newPosition
 * over moveDuration seconds. Update drives the motion and, at the end of each step, calls
 * MoveCheck, which probes ahead for a wall and below-ahead for floor, then picks the next target
 * or reverses. A reversal starts RotationCheck, whose paused flag halts movement while the model
 * turns and which restarts the step timer when done. During a step, a probe ahead triggers
 * TurnAround on pushable surfaces or other enemies, and any overlapping player is killed.
 */
using UnityEngine;

[AddComponentMenu("Enemy/Enemy Movement")]
public class EnemyMovement : MonoBehaviour
{
    public Transform model;
    [Range(0.05f, 2f)]
    public float moveDuration = 0.8f;
    [Range(0.5f, 2f)]
    public float pauseDuration = 1f;

    /// <summary>
    /// Direction of travel, +1 or -1; lastDirection holds the direction MoveCheck last acted on, so
    /// a mismatch tells Update a new check is due.
    /// </summary>
    private int directionInput;
    private float movementMagnitude = 1f;
    private bool paused;
    private bool dead;
    private bool moving;
    private int lastDirection;
    private float startTime;
    private float currMoveDuration = 0.8f;
    
    /// <summary>
    /// newPosition equal to Vector3.zero means no target, which stops interpolation in Update.
    /// </summary>
    private Vector3 newPosition;
    private Vector3 oldPosition;
    /// <summary>
    /// The position recorded before oldPosition; MoveCheck compares the two to decide whether a
    /// blocked enemy reverses.
    /// </summary>
    private Vector3 olderPosition;
    
    // Start is called before the first frame update
    void Start()
    {
        if (model == null) { model = GetComponentInChildren<Animator>().transform; }
        directionInput = 1;
        newPosition = Vector3.zero;
        oldPosition = transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        if (dead) { return; }
        // Runs on the first frame, since lastDirection starts at 0, and after a reversal that left
        // lastDirection unchanged, but only between steps.
        if (lastDirection != directionInput && !moving)
        {
            MoveCheck();
        }
        if (!paused)
        {
            if (currMoveDuration != moveDuration)
            {
                currMoveDuration = moveDuration;
            }
            movementMagnitude = Mathf.Clamp(movementMagnitude, 1f, 1000f);
            // Step progress: with moveDuration 0.8 and 0.4 s since startTime, i is 0.5. It is not
            // clamped, so the final frame can pass the target slightly before the snap below.
            float i = (Time.time - startTime) / (currMoveDuration * movementMagnitude);
            if (newPosition != Vector3.zero)
            {
                moving = true;
                transform.position = LinearBezierPoint(i, oldPosition, newPosition);
                // End of movement
                if (i >= 1)
                {
                    // Rounding the local x puts the enemy back on a whole-unit column after any
                    // overshoot.
                    transform.localPosition = new Vector3(Mathf.RoundToInt(transform.localPosition.x), transform.localPosition.y, transform.localPosition.z);
                    moving = false;
                    if (lastDirection != 0)
                    {
                        MoveCheck();
                    }
                    else
                    {
                        newPosition = Vector3.zero;
                    }
                    // Returning skips the collision probes in the frame the next step is chosen.
                    return;
                }
                Vector2 v = new Vector2(0.2f, 0.2f);
                // A 0.2 box half a unit ahead in the travel direction; a pushable surface or
                // another enemy there reverses the enemy mid-step.
                Collider2D c = Physics2D.OverlapBox(transform.position + (Vector3.right * lastDirection * 0.5f), v, 0f);
                if (c != null)
                {
                    if (c.transform.CompareTag("PushableSurface") ||
                        c.transform.CompareTag("Enemy"))
                    {
                        TurnAround();
                    }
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

    private void MoveCheck()
    {
        lastDirection = directionInput;
        // Every layer except Player, so the floor probe ignores players.
        LayerMask layerPlayerNot = 1 << LayerMask.NameToLayer("Player");
        layerPlayerNot = ~layerPlayerNot;
        Vector2 boxSize = new Vector2(0.2f, 0.2f);
        // cOne looks 0.9 ahead at body height on all layers; cTwo looks one unit ahead and 0.75
        // down for floor.
        Collider2D cOne = Physics2D.OverlapBox(transform.position + (Vector3.right * lastDirection * 0.9f), boxSize, 0);
        Collider2D cTwo = Physics2D.OverlapBox(transform.position - (Vector3.up * 0.75f) + (Vector3.right * lastDirection), boxSize, 0f, layerPlayerNot);
        newPosition = transform.position + (Vector3.right * lastDirection);
        newPosition.x = Mathf.RoundToInt(newPosition.x);
        startTime = Time.time;
        // With no floor or a trap ahead, the enemy reverses, pauses to turn, and aims at the
        // previously recorded position if one exists.
        if (cTwo == null || cTwo.transform.CompareTag("Trap"))
        {
            directionInput = -directionInput;
            StartCoroutine(RotationCheck());
            moving = false;
            newPosition = Vector3.zero;
            if (oldPosition != Vector3.zero)
            {
                newPosition = oldPosition;
            }
        }
        else if (cOne != null)
        {
            // A player or proxy ahead does not block: the step toward it goes ahead after the
            // position history shifts.
            if (cOne.transform.CompareTag("Player"))
            {
                olderPosition = oldPosition;
                oldPosition = transform.position;
                return;
            }
            else if (cOne.transform.CompareTag("Proxy"))
            {
                olderPosition = oldPosition;
                oldPosition = transform.position;
                return;
            }
            else
            {
                // Any other obstacle clears the target; the enemy reverses only if its last two
                // recorded positions differ.
                if (olderPosition != oldPosition)
                {
                    directionInput = -directionInput;
                    StartCoroutine(RotationCheck());
                }
                moving = false;
                newPosition = Vector3.zero;
            }
        }
        olderPosition = oldPosition;
        oldPosition = transform.position;
    }

    /// <summary>
    /// Sets paused, turns the model to a fixed yaw chosen by the sign of directionInput over
    /// pauseDuration, then clears paused and restarts the step timer so the next step begins at i =
    /// 0.
    /// </summary>
    private System.Collections.IEnumerator RotationCheck()
    {
        paused = true;
        float direction = directionInput;
        float timer = Time.time + pauseDuration;
        Quaternion currentRotation = model.rotation;
        Quaternion targetRotation = currentRotation;
        if (direction < 0f)
        {
            targetRotation = Quaternion.Euler(0, 240, 0);
        }
        else if (direction > 0f)
        {
            targetRotation = Quaternion.Euler(0, 120, 0);
        }
        while (timer > Time.time)
        {
            // Elapsed fraction of the pause: with pauseDuration 1, 0.25 s in gives 0.25.
            float rotationPercentage = ((Time.time + pauseDuration) - timer) / pauseDuration;
            model.rotation = Quaternion.Lerp(currentRotation, targetRotation, rotationPercentage);
            yield return new WaitForEndOfFrame();
        }
        paused = false;
        startTime = Time.time;
        yield return null;
    }

    public void Dead()
    {
        // Only the first call acts; stopping coroutines ends any turn in progress first.
        if (dead) { return; }
        dead = true;
        StopAllCoroutines();
        StartCoroutine(Death());
    }
    private System.Collections.IEnumerator Death()
    {
        GetComponent<ShadowSystem>().DeathEffect(1f, "Head_Walking");
        Animator anim = GetComponentInChildren<Animator>();
        anim.Play("Death");
        yield return null;
    }

    /// <summary>
    /// Sets lastDirection with directionInput so Update does not also run MoveCheck, and sends the
    /// enemy back toward its previous position from where it stands.
    /// </summary>
    private void TurnAround()
    {
        startTime = Time.time;
        directionInput = -directionInput;
        lastDirection = directionInput;
        newPosition = oldPosition;
        oldPosition = transform.position;
        StartCoroutine(RotationCheck());
    }
    
    /// <summary>
    /// t is not clamped: 0.5 gives the midpoint, values above 1 extrapolate past p1.
    /// </summary>
    Vector3 LinearBezierPoint(float t, Vector3 p0, Vector3 p1)
    {
        return p0 + t*(p1 - p0);
    }
}
