/*
 * Moves a box one grid unit sideways when enough players in push mode line up behind it, then
 * drops it onto whatever lies below, after which it may ride on another object. GetPushed decides
 * whether a push happens, hands it on to a blocking box, or starts the step and plans a step
 * target, an optional follow-up fall target and a change of vertical binding. MoveNow does the
 * same setup for a box dragged along by the box it pushed. Each frame Update runs MoveObject,
 * which interpolates from oldPosition to newPosition and, on arrival, starts the fall leg, settles
 * the binding state or kills what was landed on. A box that falls too far or off the level dies,
 * and RespawnAnimation fades it in above its start point and lowers it, killing players and boxes
 * in the way.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Goroons/Pushable Object")]
public class PushableObject : MonoBehaviour
{
    //Scaling
    [Range(1, 4)]
    public int size = 1;
    //Movement
    private bool grounded = true;
    /// <summary>
    /// True while a leg is in progress; GetPushed will not start a new step and the respawn ray
    /// treats a dead box that is still moving as blocking.
    /// </summary>
    private bool moving = false;
    /// <summary>
    /// Target of the current leg. Vector3.zero means no target, so MoveObject skips interpolation
    /// and UpdateMovement leaves it alone; this is why every finished leg resets it to zero.
    /// </summary>
    private Vector3 newPosition = Vector3.zero;
    private Vector3 oldPosition = Vector3.zero;
    /// <summary>
    /// Target of a second, faster leg queued behind the sideways step, used when the box must drop
    /// after it; Vector3.zero means no drop is queued.
    /// </summary>
    private Vector3 fallPosition = Vector3.zero;

    [Space(10)]
    public float moveDuration = 0.2f;
    /// <summary>
    /// Seconds per unit for the current leg: moveDuration on level ground, moveDuration /
    /// fallSpeedMultiplier while falling, e.g. 0.2 / 1.4 ≈ 0.14 s per unit.
    /// </summary>
    private float currMoveDuration = 0.2f;
    /// <summary>
    /// Length of the current leg; it scales the duration so a three-unit fall takes three times as
    /// long as a one-unit fall at the same speed.
    /// </summary>
    private float movementMagnitude = 1f;
    public float fallSpeedMultiplier = 1.4f;

    //Raycasts
    public Transform[] leftColliders;
    public Transform[] rightColliders;
    /// <summary>
    /// Probe under the box; its position and scale define the overlap boxes used to find the
    /// surface under the box and under its destination.
    /// </summary>
    public Transform bottomCollider;

    /// <summary>
    /// Pending change to the riding state, carried out when a leg ends in MoveObject.
    /// </summary>
    private BoxBind bindVertically = BoxBind.Unbinded;
    /// <summary>
    /// While true, UpdateMovement pins the box's y to verticalBinder every frame.
    /// </summary>
    private bool verticallyBound = false;
    /// <summary>
    /// Object the box rides on or is about to bind to; players and enemies are stored directly,
    /// surfaces through their parent object.
    /// </summary>
    private Transform verticalBinder = null;
    /// <summary>
    /// Binder that replaces verticalBinder once the current leg ends with an Unbind.
    /// </summary>
    private Transform nextBinder;

    /// <summary>
    /// Time.time at the start of the current leg; MoveObject measures progress from it.
    /// </summary>
    private float startTime;
    /// <summary>
    /// The child named "PushableSurface"; its scale sizes the probes and it is the collider other
    /// boxes detect.
    /// </summary>
    private Transform children;
    /// <summary>
    /// Box behind this one that passed the push on; it is dragged with MoveNow when this box starts
    /// moving and then cleared.
    /// </summary>
    private PushableObject pusher;

    /// <summary>
    /// Set after this box crushed a player; while set GetPushed returns at once and no further
    /// player is crushed.
    /// </summary>
    private bool killer = false;
    /// <summary>
    /// When true GetPushed returns at once.
    /// </summary>
    private bool cantMove = false;

    /// <summary>
    /// Set when the planned landing is more than four units away or there is none; the box calls
    /// Dead when its final leg ends.
    /// </summary>
    private bool destroyByFall = false;
    /// <summary>
    /// World position the box is lowered back to after dying.
    /// </summary>
    private Vector3 respawnPoint = Vector3.zero;
    /// <summary>
    /// Collider found under the box in Start; its parent becomes the binder on respawn.
    /// </summary>
    private Transform bindRespawnPoint;
    private bool dead = false;
    /// <summary>
    /// True during the descent after a respawn; it suspends binder following and makes each frame
    /// kill what overlaps the box.
    /// </summary>
    private bool respawning = false;

    /// <summary>
    /// Vertical offset kept above a PushableObject binder while riding it.
    /// </summary>
    private float heightDiff;

    public int Size => size;
    public bool Moving => moving;
    public PushableObject Pusher { set => pusher = value; }
    /// <summary>
    /// Read by other boxes: a box still falling makes them queue a drop to its landing height.
    /// </summary>
    public bool GoingToFall => !grounded;
    /// <summary>
    /// Landing height of the current leg; only meaningful while a target is set.
    /// </summary>
    public float NextHeight => newPosition.y;
    public float ChildHeight => children.localScale.y;
    public bool IsDead => dead;


    /// <summary>
    /// Riding states: Unbinded means nothing pending, Bind means attach to verticalBinder when the
    /// leg ends, Unbind means leave it (switching to nextBinder if set), and Binded marks a bind
    /// being completed, cleared again in the same call.
    /// </summary>
    private enum BoxBind
    {
        Unbinded,
        Unbind,
        Bind,
        Binded
    }
    // Start is called before the first frame update
    void Start()
    {
        // The world position is captured, as the respawn code writes it back as a world
        // position.
        respawnPoint = transform.position;
        // Without this the first leg would use the field's default instead of the inspector value.
        currMoveDuration = moveDuration;
        // Every probe and kill check reads this child's transform, so the box needs a child with
        // this exact name.
        children = transform.Find("PushableSurface");

        //Check if box has a binder below in the start (for editor utility)
        if (bindRespawnPoint == null)
        {
            // Only the first overlapping collider is taken; if none is found bindRespawnPoint
            // stays null.
            Collider2D platform = Physics2D.OverlapBox(bottomCollider.position, bottomCollider.localScale, 0);
            if (platform != null && platform.transform != null)
            {
                bindRespawnPoint = platform.transform;
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        // A dead box does not move while its respawn coroutine runs.
        if (dead) { return; }
        UpdateMovement();
    }

    private void Dead()
    {
        // Guards against a second coroutine when several kill paths hit the same box.
        if (dead) { return; }
        dead = true;

        StartCoroutine(RespawnAnimation());
    }

    /// <summary>
    /// Fades the box in one unit above respawnPoint over one second, holding it there, then starts
    /// a descent to respawnPoint with respawning set so each frame of it kills overlapping players
    /// and boxes.
    /// </summary>
    private IEnumerator RespawnAnimation()
    {
        //Get respawn Point
        //try to bind to a surface that can have this attribute
        verticalBinder = bindRespawnPoint.parent;

        //Start movement from out
        newPosition = respawnPoint + Vector3.up;
        // Setting newPosition as well keeps a non-zero target while the box sits out of place.
        this.transform.position = newPosition;

        //Start  rise and show
        SpriteRenderer sprite = GetComponentInChildren<SpriteRenderer>();
        // White with zero alpha: the sprite starts invisible and is lerped to opaque white.
        Color newAlpha = new Color(1, 1, 1, 0);
        Material mat = sprite.materials[0];
        mat.color = newAlpha;
        sprite.materials[0] = mat;

        float duration = 1;
        // time is the end of the fade, so (Time.time + duration - time) / duration equals elapsed
        // / duration; half a second in gives 0.5.
        float time = Time.time + duration;

        float alphaPercentage = 0;
        while (alphaPercentage < 1)
        {
            transform.position = respawnPoint + Vector3.up;
            // The loop ends on the first frame at or after one second, when the percentage reaches
            // 1.
            alphaPercentage = (Time.time + duration - time) / duration;
            mat.color = Color.Lerp(newAlpha, Color.white, alphaPercentage);
            sprite.materials[0] = mat;
            yield return new WaitForEndOfFrame();
        }

        //end
        transform.position = respawnPoint + Vector3.up;

        // A fall leg may have left the faster fall duration in place.
        currMoveDuration = moveDuration;
        dead = false;
        // grounded false so the end of the descent resets currMoveDuration and other boxes see
        // this one as going to fall.
        grounded = false;
        respawning = true;
        moving = true;
        startTime = Time.time;
        // The z is cleared so the descent interpolates in the z = 0 plane.
        transform.position = new Vector3(transform.position.x, transform.position.y, 0f);
        oldPosition = this.transform.position;
        newPosition = respawnPoint;
        // A one-unit descent, so it takes moveDuration seconds.
        movementMagnitude = (newPosition - oldPosition).magnitude;
    }

    /// <summary>
    /// Kills each player and pushable box whose collider overlaps a thin box at the box's position
    /// plus dislodge, half the surface's width wide and 0.2 tall.
    /// </summary>
    private void KillOnRespawn(Vector3 dislodge)
    {
        // dislodge is zero at both call sites, so the check is centred on the box itself.
        Collider2D[] extraKillOverlaps = Physics2D.OverlapBoxAll(transform.position + dislodge, new Vector2(children.localScale.x * 0.5f, 0.2f), 0);
        if (extraKillOverlaps.Length > 0)
        {
            foreach (Collider2D c in extraKillOverlaps)
            {
                if (c.transform.CompareTag("Player"))
                {
                    PlayerMovement p = c.transform.GetComponent<PlayerMovement>();
                    p.Dead();
                }
                if (c.transform.CompareTag("PushableObject"))
                {
                    PushableObject o = c.transform.GetComponent<PushableObject>();
                    o.Dead();
                }
            }
        }
    }

    /// <summary>
    /// Runs the current leg, then makes a bound box follow its binder; since it runs after
    /// MoveObject, the binder's height wins over the interpolated y.
    /// </summary>
    void UpdateMovement()
    {
        if (moving)
        {
            MoveObject();
        }

        // Binder following is suspended during the respawn descent so the box can reach
        // respawnPoint.
        if (verticalBinder != null && !respawning)
        {
            if (verticallyBound)
            {
                //when vertically binded this adjusts the box to the platform no the fucntion below
                if (verticalBinder.CompareTag("PushableObject"))
                {
                    // Riding another box keeps the recorded offset and sits at z -0.1, slightly in
                    // front of the box below.
                    float depthFix = -0.1f;
                    transform.position = new Vector3(transform.position.x, verticalBinder.position.y + heightDiff, depthFix);
                }
                else
                {
                    // Other binders are followed at exactly one unit above their position.
                    transform.position = new Vector3(transform.position.x, verticalBinder.position.y + 1, 0);
                }
            }

            ///<summary>
            ///Adjusts the new vertical position if someone tries to replace it
            ///</summary>
            if (bindVertically == BoxBind.Binded && newPosition != Vector3.zero)
            {
                // A box still finishing a bind keeps its target height one unit above the binder
                // even if the binder moves.
                newPosition.y = verticalBinder.position.y + 1;
            }
        }
    }
    /// <summary>
    /// Interpolates the current leg and, when it completes, either chains the queued fall leg or
    /// ends the move by killing, binding or unbinding as needed; it does nothing while newPosition
    /// is zero.
    /// </summary>
    private void MoveObject()
    {
        // Vector3.zero is the no-target marker, so no leg runs without a real target.
        if (newPosition != Vector3.zero)
        {
            //Contruct of movement function
            float percentage = (Time.time - startTime) / (currMoveDuration * movementMagnitude);
            // Lerp clamps the percentage to 1, so late frames land exactly on newPosition. With
            // currMoveDuration 0.2 and a one-unit leg, 0.1 s in gives 0.5, halfway.
            transform.position = Vector3.Lerp(oldPosition, newPosition, percentage);

            //Kill on spawn
            if (respawning)
            {
                KillOnRespawn(Vector3.zero);
            }

            // Arrival: either start the queued fall leg or finish the move.
            if (percentage >= 1)
            {
                // A queued fall turns into the next leg starting from the step target, at the
                // faster fall speed.
                if (fallPosition != Vector3.zero)
                {
                    startTime = Time.time;
                    transform.position = newPosition;
                    oldPosition = newPosition;
                    newPosition = fallPosition;
                    movementMagnitude = (newPosition - oldPosition).magnitude;
                    fallPosition = Vector3.zero;
                    // Falling divides the duration, e.g. 0.2 / 1.4 ≈ 0.14 s per unit, so drops are
                    // quicker than pushes.
                    currMoveDuration = moveDuration / fallSpeedMultiplier;

                    grounded = false;

                    // A pending bind is marked complete; verticallyBound is only set once the fall
                    // leg itself ends.
                    if (bindVertically == BoxBind.Bind)
                    {
                        bindVertically = BoxBind.Binded;
                    }
                    else if (bindVertically == BoxBind.Unbind)
                    {
                        // Leaving the old binder: the fall starts from one unit above it so the
                        // box does not snap down before dropping.
                        verticallyBound = false;
                        oldPosition.y = verticalBinder.position.y + 1;
                        transform.position = oldPosition;

                        //try again for new binder if exists
                        if (nextBinder != null)
                        {
                            // oldPosition.y changed above, so the leg length is computed again for
                            // the new start.
                            movementMagnitude = (newPosition - oldPosition).magnitude;
                            verticalBinder = nextBinder;
                            nextBinder = null;
                            bindVertically = BoxBind.Binded;
                        }
                        else
                        {
                            verticalBinder = null;
                            bindVertically = BoxBind.Unbinded;
                        }
                    }
                }
                else
                {
                    // A fall planned as too deep ends in death at the landing point.
                    if (destroyByFall)
                    {
                        destroyByFall = false;
                        Dead();
                    }

                    if (verticalBinder != null)
                    {
                        // Landing with a player as binder crushes that player once, then sets up a
                        // further drop; FindVerticalSurface overwrites the one-unit target with
                        // the real landing, skipping the crushed player, and the early return
                        // keeps moving true so the new leg runs.
                        if (verticalBinder.CompareTag("Player") && !killer)
                        {
                            killer = true;
                            verticalBinder.GetComponent<PlayerMovement>().Dead();

                            //Same as destroy by fall but for player

                            transform.position = newPosition;
                            oldPosition = newPosition;
                            // Provisional target one unit down; FindVerticalSurface replaces it.
                            newPosition = newPosition - Vector3.up;
                            movementMagnitude = (newPosition - oldPosition).magnitude;
                            startTime = Time.time;

                            currMoveDuration = moveDuration / fallSpeedMultiplier;

                            FindVerticalSurface(verticalBinder);

                            verticalBinder = null;
                            nextBinder = null;
                            bindVertically = BoxBind.Unbinded;

                            return;
                        }
                        // Same crush-and-drop as for a player, but with no killer guard, so it
                        // happens for every enemy landed on this way.
                        if (verticalBinder.CompareTag("Enemy"))
                        {
                            verticalBinder.GetComponent<EnemyMovement>().Dead();

                            transform.position = newPosition;
                            oldPosition = newPosition;
                            newPosition = newPosition - Vector3.up;
                            movementMagnitude = (newPosition - oldPosition).magnitude;
                            startTime = Time.time;

                            currMoveDuration = moveDuration / fallSpeedMultiplier;

                            FindVerticalSurface(verticalBinder);

                            verticalBinder = null;
                            nextBinder = null;
                            bindVertically = BoxBind.Unbinded;

                            return;
                        }
                    }

                    // Back on the ground the normal per-unit duration returns.
                    if (!grounded)
                    {
                        currMoveDuration = moveDuration;
                        grounded = true;
                    }

                    // A bind is completed here: Bind becomes Binded and is then turned into
                    // verticallyBound with the state cleared.
                    if (bindVertically == BoxBind.Bind)
                    {
                        bindVertically = BoxBind.Binded;
                    }

                    // If a switch was pending, the next binder takes over before the box is marked
                    // bound.
                    if (bindVertically == BoxBind.Binded)
                    {
                        if (nextBinder != null)
                        {
                            verticalBinder = nextBinder;
                            nextBinder = null;
                        }
                        verticallyBound = true;
                        bindVertically = BoxBind.Unbinded;
                    }

                    // Finishing an unbind: the binder is dropped unless the box is already riding
                    // it, and a pending next binder is resolved.
                    if (bindVertically == BoxBind.Unbind)
                    {
                        // A bound box keeps its binder here; only an unbound box drops the
                        // reference.
                        if (!verticallyBound)
                        {
                            verticalBinder = null;
                        }

                        if (nextBinder != null)
                        {
                            // The next binder being a player or enemy is handled like the crush
                            // cases above: kill, then drop to a surface found below.
                            if (nextBinder.CompareTag("Player") && !killer)
                            {
                                killer = true;
                                nextBinder.GetComponent<PlayerMovement>().Dead();

                                transform.position = newPosition;
                                oldPosition = newPosition;
                                newPosition = newPosition - Vector3.up;
                                movementMagnitude = (newPosition - oldPosition).magnitude;
                                startTime = Time.time;

                                currMoveDuration = moveDuration / fallSpeedMultiplier;

                                FindVerticalSurface(nextBinder);
                                verticallyBound = false;
                                verticalBinder = null;
                                nextBinder = null;
                                bindVertically = BoxBind.Unbinded;

                                return;
                            }
                            if (nextBinder.CompareTag("Enemy"))
                            {
                                nextBinder.GetComponent<EnemyMovement>().Dead();

                                transform.position = newPosition;
                                oldPosition = newPosition;
                                newPosition = newPosition - Vector3.up;
                                movementMagnitude = (newPosition - oldPosition).magnitude;
                                startTime = Time.time;

                                currMoveDuration = moveDuration / fallSpeedMultiplier;

                                FindVerticalSurface(nextBinder);
                                verticalBinder = null;
                                nextBinder = null;
                                bindVertically = BoxBind.Unbinded;

                                return;
                            }

                            // Landing on objects named HalfFloor or Surface ends riding entirely,
                            // so the box stays where it landed.
                            if (nextBinder.name == "HalfFloor")
                            {
                                verticallyBound = false;
                                verticalBinder = null;
                            }

                            if (nextBinder.name == "Surface")
                            {
                                verticallyBound = false;
                                verticalBinder = null;
                            }

                            nextBinder = null;
                        }
                        bindVertically = BoxBind.Unbinded;
                    }

                    // Snap exactly onto the target and clear it so the box rests until the next
                    // push.
                    transform.position = newPosition;
                    newPosition = Vector3.zero;
                    moving = false;

                    // One last kill check at the landing spot, then the respawn descent is over
                    // and binder following resumes.
                    if (respawning)
                    {
                        KillOnRespawn(Vector3.zero);
                        respawning = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called for the player pushing in LastDirection. It counts qualifying players behind, checks
    /// the neighbouring cell, and either passes the push to a blocking box, starts a one-unit step,
    /// or does nothing; a box that passed a push on is dragged along by the front box's MoveNow
    /// call.
    /// </summary>
    public void GetPushed(PlayerMovement pM)
    {
        if (killer || cantMove || dead) { return; }

        // Only colliders on the "Player" layer are hit by the ray.
        LayerMask mask = (1 << LayerMask.NameToLayer("Player"));
        // Casts six units behind the pushing player to find everyone lined up behind them.
        RaycastHit2D[] playerRaycast = Physics2D.RaycastAll(pM.transform.position, -Vector2.right * pM.LastDirection, 6f, mask);

        int stack = 0;
        int pushableStack = 0;
        // A box reached through another box starts both counts at -1, so it needs one extra
        // qualifying hit: a size-1 box pushed by a box needs two.
        if (pusher != null)
        {
            stack -= 1;
            pushableStack -= 1;
        }

        foreach (RaycastHit2D hit in playerRaycast)
        {
            PlayerMovement h = hit.transform.GetComponent<PlayerMovement>();
            Transformation t = hit.transform.GetComponent<Transformation>();

            // stack counts hits in push mode; pushableStack counts those that are also not
            // inactive and facing the same way, and both must reach the box's size.
            if (t.MorphMode == Transformation.MorphModes.Push)
            {
                stack += 1;

                // A player in push mode but facing away or inactive adds to stack only.
                if (h.State != PlayerMovement.MorphState.Inactive && h.LastDirection == pM.LastDirection)
                {
                    pushableStack += 1;
                }
            }
        }

        //Keep pushing if the conditions are met
        if (stack >= size && pushableStack >= size)
        {
            // Stays null if the side probes find nothing, meaning the cell ahead is open; a
            // LastDirection other than 1 or -1 leaves it null too.
            Collider2D cast = null;
            //Checks surface in the direction of the player
            switch (pM.LastDirection)
            {
                //Right direction
                case 1:
                    // The first probe that overlaps anything decides what is ahead.
                    foreach (Transform collider in rightColliders)
                    {
                        cast = Physics2D.OverlapBox(collider.position, collider.localScale, 0);
                        if (cast != null)
                        {
                            break;
                        }
                    }
                    break;
                //Left direction
                case -1:
                    foreach (Transform collider in leftColliders)
                    {
                        cast = Physics2D.OverlapBox(collider.position, collider.localScale, 0);
                        if (cast != null)
                        {
                            break;
                        }
                    }
                    break;
                default:
                    break;
            }

            //check if there is a weight or a pushable object box on top of this box
            Collider2D childSurface = Physics2D.OverlapBox(children.position + Vector3.up * (children.localScale.y * 0.75f), new Vector2(children.localScale.x * 0.5f, 0.1f), 0);

            ///Check if box is placed on full surface or half surface and player is in a allowed mode to move
            ///Prevent movement if box haves a bad surface below that
            Collider2D[] hits = Physics2D.OverlapBoxAll(transform.position + Vector3.up * 0.4f, new Vector2(0.1f, 0.05f), 0);
            // Looks for a collider named HalfSurface in a small box 0.4 above the centre.
            Collider2D platformUnderneath = null;
            foreach (Collider2D hit in hits)
            {
                if (hit.transform.name == "HalfSurface")
                {
                    platformUnderneath = hit;
                }
            }
            
            // True when another box's surface or a player not in active Bridge mode rests on top;
            // such a load blocks the push unless a HalfSurface was found.
            bool isFalling = false;
            if (childSurface != null)
            {
                if (childSurface.transform.name == "PushableSurface" && !childSurface.transform.IsChildOf(transform))
                {
                    isFalling = true;

                }
                else if (childSurface.transform.tag == "Player")
                {
                    PlayerMovement p = childSurface.GetComponent<PlayerMovement>();
                    Transformation t = childSurface.transform.GetComponent<Transformation>();

                    if (p.State != PlayerMovement.MorphState.Active || t.MorphMode != Transformation.MorphModes.Bridge)
                    {
                        isFalling = true;
                    }
                }
            }

            //Actions if there is surface/not surface in the direction of the player
            if (cast != null && cast.transform.CompareTag("Trap"))
            {
                //prevent to push if trap are in the direction of the player
                cast = null;
                return;
            }
            // && binds before ||: this runs when something blocks the way and either nothing
            // blocks from above or a HalfSurface was found.
            if (cast != null && !isFalling || cast != null && platformUnderneath != null)
            {
                if (!moving)
                {
                    //Pushable Object
                    if (cast.transform.name == "PushableSurface")
                    {
                        PushableObject pO = cast.transform.parent.GetComponent<PushableObject>();

                        //Try to push pushable box if pushable box stack are biggest
                        if (pushableStack >= pO.Size + size && stack >= pO.Size + size)
                        {
                            // The front box is told who pushed it, so when it moves it drags this
                            // box with MoveNow. The front box needs counts of at least both sizes
                            // together, e.g. two size-1 boxes need two qualifying hits.
                            pO.Pusher = this;
                            pO.GetPushed(pM);
                        }

                    }
                }
            }

            // Same condition for an open cell: the box starts its own one-unit step.
            if (cast == null && !isFalling || cast == null && platformUnderneath != null)
            {
                if (!moving)
                {
                    moving = true;

                    startTime = Time.time;

                    // z is cleared so a riding offset of -0.1 does not become part of the step.
                    transform.position = new Vector3(transform.position.x, transform.position.y, 0f);
                    oldPosition = transform.position;
                    newPosition = transform.position + Vector3.right * pM.LastDirection;
                    movementMagnitude = (newPosition - oldPosition).magnitude;

                    // Every qualifying player behind moves with the box over the same duration.
                    foreach (RaycastHit2D hit in playerRaycast)
                    {
                        PlayerMovement p = hit.transform.GetComponent<PlayerMovement>();
                        Transformation t = hit.transform.GetComponent<Transformation>();

                        if (p.State != PlayerMovement.MorphState.Inactive && t.MorphMode == Transformation.MorphModes.Push)
                        {
                            p.MoveNow(moveDuration);
                        }
                    }

                    // A box that handed the push on follows one unit in the same direction.
                    if (pusher != null)
                    {
                        pusher.MoveNow(pM.LastDirection);
                        pusher = null;
                    }

                    //checks if moving direction has surface below
                    Collider2D surfaceCheck = Physics2D.OverlapBox(bottomCollider.position + Vector3.right * pM.LastDirection, bottomCollider.localScale, 0);

                    // Something lies under the destination cell, so the box will not drop there.
                    if (surfaceCheck != null)
                    {
                        Debug.DrawLine(transform.position, surfaceCheck.transform.position, Color.red, 2f);

                        // A trap counts as no floor; the raycast below then looks past it.
                        if (surfaceCheck.transform.CompareTag("Trap"))
                        {
                            surfaceCheck = null;
                        }
                        else if (surfaceCheck.transform.name == "WeightSurface" || surfaceCheck.transform.name == "PushableSurface" || surfaceCheck.transform.CompareTag("Player") || surfaceCheck.transform.CompareTag("Enemy")) //system of vertical surface transition between objects 
                        {
                            //set y position to surface/ current position and check if the surface is different
                            if (verticalBinder == null)
                            {
                                // Not riding yet: bind at the end of the step; players and enemies
                                // are bound directly, surfaces through their parent object.
                                bindVertically = BoxBind.Bind;

                                if (surfaceCheck.transform.tag == "Player" || surfaceCheck.transform.tag == "Enemy")
                                {
                                    verticalBinder = surfaceCheck.transform;
                                }
                                else
                                {
                                    verticalBinder = surfaceCheck.transform.parent;

                                    //is an object check if is falling
                                    if (verticalBinder.CompareTag("PushableObject"))
                                    {
                                        // The current offset is kept so the box rides at its
                                        // present height.
                                        heightDiff = transform.position.y - verticalBinder.position.y;

                                        if (verticalBinder.GetComponent<PushableObject>().GoingToFall)
                                        {
                                            // The box below is still falling, so a drop is queued
                                            // to one unit above its landing, e.g. landing y 2
                                            // gives 3.
                                            fallPosition = transform.position + Vector3.right * pM.LastDirection * 1; //next position
                                            fallPosition.y = verticalBinder.GetComponent<PushableObject>().NextHeight + 1; //allignment

                                            // Equal to the step target means no drop is needed, so
                                            // the queued leg is cleared.
                                            if (fallPosition == newPosition)
                                            {
                                                fallPosition = Vector3.zero;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (surfaceCheck.transform != verticalBinder && surfaceCheck.transform.parent != verticalBinder) //check if is another surface or if surface is child
                            {
                                // A different object is below the destination: leave the current
                                // binder and take the new one when the step ends.
                                bindVertically = BoxBind.Unbind;
                                if (surfaceCheck.transform.tag == "Player" || surfaceCheck.transform.tag == "Enemy")
                                {
                                    nextBinder = surfaceCheck.transform;
                                } else
                                {
                                    nextBinder = surfaceCheck.transform.parent;

                                    //is an object check if is falling
                                    if (nextBinder.CompareTag("PushableObject"))
                                    {
                                        heightDiff = transform.position.y - nextBinder.position.y;

                                        if (nextBinder.GetComponent<PushableObject>().GoingToFall)
                                        {
                                            fallPosition = transform.position + Vector3.right * pM.LastDirection * 1;
                                            fallPosition.y = nextBinder.GetComponent<PushableObject>().NextHeight + 1;

                                            if (fallPosition == newPosition)
                                            {
                                                fallPosition = Vector3.zero;
                                            }
                                        }
                                    }
                                }
                            }

                        }

                        /**Check if vertical detected is something different from the actual vertical surface*/
                        else if (verticalBinder == null)
                        {
                            // Any other surface is bound through its own transform rather than its
                            // parent.
                            bindVertically = BoxBind.Bind;
                            verticalBinder = surfaceCheck.transform;
                        }
                        else if (surfaceCheck.transform != verticalBinder && surfaceCheck.transform.parent != verticalBinder) //check if is object below object above another object
                        {
                            // A different plain surface replaces the current binder once the step
                            // ends.
                            bindVertically = BoxBind.Unbind;
                            nextBinder = surfaceCheck.transform;
                        }
                    }

                    if (surfaceCheck == null)
                    {
                        // Nothing directly under the destination: cast straight down from one unit
                        // below the bottom probe in that column to find where the box would land.
                        RaycastHit2D[] cast2 = Physics2D.RaycastAll(bottomCollider.position - Vector3.up + Vector3.right * pM.LastDirection, -Vector3.up); 

                        RaycastHit2D cast2Def = new RaycastHit2D();
                        foreach (RaycastHit2D hit in cast2)
                        {
                            // A live box's surface is a landing target; a dead one still moving
                            // stops this box's step and the method returns; a dead one at rest is
                            // skipped.
                            if (hit.transform.CompareTag("PushableSurface"))
                            {
                                PushableObject pO = hit.transform.parent.GetComponent<PushableObject>();
                                if (!pO.IsDead)
                                {
                                    cast2Def = hit;
                                    break;
                                } else if (pO.Moving)
                                {
                                    moving = false;
                                    transform.position = new Vector3(transform.position.x, transform.position.y, 0f);
                                    newPosition = Vector3.zero;
                                    return;
                                }
                            }
                            else if (!hit.transform.CompareTag("Trap"))
                            {
                                // The first hit that is not a trap and not a box surface is the
                                // landing.
                                cast2Def = hit;
                                break;
                            }
                        }

                        // Something was found below, so a drop leg is queued at the destination
                        // column.
                        if (cast2Def.transform != null)
                        {
                            fallPosition = transform.position + Vector3.right * pM.LastDirection;

                            if (cast2Def.transform.name == "HalfSurface")
                            {
                                // A half surface is landed on one unit above its parent and ends
                                // any riding.
                                fallPosition.y = cast2Def.transform.parent.position.y + 1f;
                                if (verticalBinder != null)
                                {
                                    bindVertically = BoxBind.Unbind;
                                }
                            }
                            else
                            {
                                // Half a unit above the hit point; replaced below with one unit
                                // above the binder whenever a binder is taken.
                                fallPosition.y = cast2Def.point.y + 0.5f;

                                if (verticalBinder == null)
                                {
                                    bindVertically = BoxBind.Bind;

                                    //Bind to player to kill wrong raycast detections
                                    if (cast2Def.transform.tag == "Player" || cast2Def.transform.tag == "Enemy")
                                    {
                                        verticalBinder = cast2Def.transform;
                                    }
                                    else if (cast2Def.transform.CompareTag("PushableSurface"))
                                    {
                                        verticalBinder = cast2Def.transform.parent;
                                        // The surface's offset from its box plus one, e.g. a
                                        // surface 0.5 above its box gives 1.5.
                                        heightDiff = cast2Def.transform.position.y - cast2Def.transform.parent.position.y + 1;
                                    }
                                    else
                                    {
                                        verticalBinder = cast2Def.transform.parent;
                                    }
                                    fallPosition.y = verticalBinder.position.y + 1;
                                }
                                else
                                {
                                    bindVertically = BoxBind.Unbind;
                                    if (cast2Def.transform.tag == "Player" || cast2Def.transform.tag == "Enemy")
                                    {
                                        nextBinder = cast2Def.transform;
                                    }
                                    else if (cast2Def.transform.CompareTag("PushableSurface"))
                                    {
                                        nextBinder = cast2Def.transform.parent;
                                        heightDiff = cast2Def.transform.position.y - cast2Def.transform.parent.position.y + 1;
                                    }
                                    else
                                    {
                                        nextBinder = cast2Def.transform.parent;
                                    }
                                    fallPosition.y = nextBinder.position.y + 1;
                                }
                            }

                            // The distance includes the one-unit sideways offset because the box
                            // has not moved yet, e.g. a 4-unit drop gives √17 ≈ 4.12, so it dies
                            // on landing.
                            if ((fallPosition - transform.position).magnitude > 4)
                            {
                                destroyByFall = true;
                            }
                        }
                        else
                        {
                            // Is falling to infinity
                            fallPosition = transform.position + Vector3.right * pM.LastDirection * 1;
                            // Nothing below: the box drops to y = -2 and dies there.
                            fallPosition.y = -2;
                            destroyByFall = true;
                            if (verticalBinder != null)
                            {
                                bindVertically = BoxBind.Unbind;
                            }
                        }
                    }
                }
            }
        }
        else if (pusher != null)
        {
            pusher = null;
        }
    }

    /// <summary>
    /// Finds where the box lands dropping straight down from its current column, skipping colliders
    /// named LaserSurface and oldSurface, plans the binding like GetPushed, and replaces
    /// newPosition directly so the drop is the current leg. Callers set oldPosition to the current
    /// position first, since the leg length is measured from it.
    /// </summary>
    private void FindVerticalSurface(Transform oldSurface)
    {
        RaycastHit2D[] cast2 = Physics2D.RaycastAll(bottomCollider.position - Vector3.up, -Vector3.up);

        RaycastHit2D cast2Def = new RaycastHit2D();
        foreach (RaycastHit2D hit in cast2)
        {
            // Only the first acceptable hit is used; traps are not skipped here.
            if (hit.transform.name != "LaserSurface" && hit.transform != oldSurface)
            {
                cast2Def = hit;
                break;
            }
        }

        if (cast2Def.transform != null)
        {
            fallPosition = transform.position;

            if (cast2Def.transform.name == "HalfSurface")
            {
                // Half surfaces land the box one unit above their parent and end any riding.
                fallPosition.y = cast2Def.transform.parent.position.y + 1f;
                if (verticalBinder != null)
                {
                    bindVertically = BoxBind.Unbind;
                }
            }
            else
            {
                fallPosition.y = cast2Def.point.y + 0.5f;

                if (verticalBinder == null)
                {
                    bindVertically = BoxBind.Bind;

                    if (cast2Def.transform.tag == "Player" || cast2Def.transform.tag == "Enemy")
                    {
                        verticalBinder = cast2Def.transform;
                    } else
                    {
                        verticalBinder = cast2Def.transform.parent;
                    }
                    fallPosition.y = verticalBinder.position.y + 1;
                }
                else
                {
                    bindVertically = BoxBind.Unbind;

                    if (cast2Def.transform.tag == "Player" || cast2Def.transform.tag == "Enemy")
                    {
                        nextBinder = cast2Def.transform;
                    }
                    else
                    {
                        nextBinder = cast2Def.transform.parent;
                    }
                    fallPosition.y = nextBinder.position.y + 1;
                }
            }

            // The column does not change here, so this is the pure drop distance; more than four
            // units means death on landing.
            if ((fallPosition - transform.position).magnitude > 4)
            {
                destroyByFall = true;
            }
        }
        else
        {
            // Is falling to infinity
            fallPosition = transform.position;
            fallPosition.y = -2;
            destroyByFall = true;
            if (verticalBinder != null)
            {
                bindVertically = BoxBind.Unbind;
            }
        }

        // The drop becomes the current leg at once and no further leg is queued.
        newPosition = fallPosition;
        fallPosition = Vector3.zero;
        movementMagnitude = (newPosition - oldPosition).magnitude;
    }
    /// <summary>
    /// Starts a one-unit step in direction for a box dragged by the box it pushed, with no player
    /// count, killer or cantMove check. If nothing lies under the destination it plans the drop and
    /// binding the way GetPushed does.
    /// </summary>
    public void MoveNow(int direction)
    {
        if (dead) { return; }

        moving = true;

        startTime = Time.time;

        // z is cleared first so a riding offset of -0.1 is not carried into the step.
        transform.position = new Vector3(transform.position.x, transform.position.y, 0f);
        oldPosition = transform.position;
        newPosition = transform.position + Vector3.right * direction;
        movementMagnitude = (newPosition - oldPosition).magnitude;

        //checks if moving direction has surface below
        Collider2D surfaceCheck = Physics2D.OverlapBox(bottomCollider.position + Vector3.right * direction, bottomCollider.localScale, 0);

        // A surface under the destination leaves the binding state as it was.
        if (surfaceCheck == null)
        {
            // Unlike GetPushed, a single ray is cast and its first hit is used whatever its tag.
            RaycastHit2D cast2 = Physics2D.Raycast(transform.position - Vector3.up + Vector3.right * direction, -Vector3.up);

            if (cast2.transform != null)
            {
                fallPosition = transform.position + Vector3.right * direction;

                if (cast2.transform.name == "HalfSurface")
                {
                    fallPosition.y = cast2.transform.parent.position.y + 1f;
                    if (verticalBinder != null)
                    {
                        bindVertically = BoxBind.Unbind;
                    }
                }
                else
                {
                    fallPosition.y = cast2.point.y + 0.5f;

                    //system of vertical surface transition between objects
                    if (cast2.transform.name == "WeightSurface" || cast2.transform.name == "PushableSurface" || cast2.transform.tag == "Player" || cast2.transform.tag == "Enemy")
                    {
                        //set y position to surface/ current position and check if the surface is different
                        if (verticalBinder == null)
                        {
                            bindVertically = BoxBind.Bind;

                            if (cast2.transform.tag == "Player" || cast2.transform.tag == "Enemy")
                            {
                                verticalBinder = cast2.transform;
                            }
                            else
                            {
                                verticalBinder = cast2.transform.parent;
                                heightDiff = cast2.transform.position.y - cast2.transform.parent.position.y + 1;
                            }
                            // Binding overrides the hit-point height with one unit above the
                            // binder.
                            fallPosition.y = verticalBinder.position.y + 1;
                        } 
                        else
                        {
                            bindVertically = BoxBind.Unbind;
                            if (cast2.transform.tag == "Player" || cast2.transform.tag == "Enemy")
                            {
                                nextBinder = cast2.transform;
                            }
                            else
                            {
                                nextBinder = cast2.transform.parent;
                                heightDiff = cast2.transform.position.y - cast2.transform.parent.position.y + 1;
                            }

                            // The next binder sets the landing height the same way, one unit above
                            // it.
                            fallPosition.y = nextBinder.position.y + 1;
                        }
                    }
                }
            }
            else
            {
                // Is falling to infinity
                fallPosition = transform.position + Vector3.right * direction * 1;
                // Falls deeper than a pushed fall would, to y = -5, and is then respawned.
                fallPosition.y = -5;
                destroyByFall = true;
                if (verticalBinder != null)
                {
                    bindVertically = BoxBind.Unbind;
                }
            }
        }
    }
}
