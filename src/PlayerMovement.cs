/*
 * Moves one player character a unit at a time and drives the actions of its four shapes: walking,
 * stepping or falling off ledges, jumping, spanning a gap as a bridge, pushing players or pushable
 * objects, and being carried by wind. Update reads PlayerInput and calls SetMovement. SetMovement
 * probes the nearby cells with small Physics2D boxes and rays and writes a path into oldPosition,
 * topPosition, fallPosition and newPosition. MovePlayer animates along that path each frame and,
 * on arrival, settles the MorphState and the vertical binding that lets the player ride a moving
 * block or player. Instances call GetPushed, Deactivate, DetachBridge and GettingClimbed on each
 * other, so pushes, releases, bridges and climbs spread along a row of players. Death, shape
 * changes and contact with the level exit go through Dead, BeginMorph/SetMorph and the AtLevelExit
 * setter, which also call scene managers found at runtime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;

[AddComponentMenu("Goroons/Player Movement")]
public class PlayerMovement : MonoBehaviour
{
    /// <summary>
    /// Integer codes that SetAnimationValue writes into an animator parameter, usually Status.
    /// Writing Jump also starts the one-frame CanJump pulse described at SetAnimationValue.
    /// </summary>
    public enum AnimationType
    {
        Idle = 0,
        Bridge = 1,
        Push = 2,
        Jump = 3,
        Death = 4,
        Walk = 5,
        Morph = 6,
    }

    /// <summary>
    /// Phase of the current action, shared by all shapes. A bridge goes Activating, Active,
    /// Deactivating, Inactive. A jump uses Activating for a cubic arc and Deactivating for the
    /// level quadratic arc. In Push shape, Activating marks a player that is pushing or being moved
    /// by MoveNow, Checking marks a player that is being pushed, and Deactivating marks a push
    /// being released along a row.
    /// </summary>
    public enum MorphState
    {
        Inactive = 0,
        Activating = 1,
        Active = 2,
        Deactivating = 3,
        Checking = 4,
    }

    /// <summary>
    /// Pending change to verticalBinder, resolved by MovePlayer when a move or its fall leg ends.
    /// Bind and Binded mean a new object will be ridden, Unbind means the current one is left (with
    /// nextBinder as a possible replacement), and Unbinded means nothing is pending. Update also
    /// reads Binded to retarget the landing height during a move.
    /// </summary>
    private enum PlayerBind
    {
        Unbinded = 0,
        Unbind = 1,
        Bind = 2,
        Binded = 3,
    }

    /// <summary>
    /// Seconds per unit for an ordinary step. A move lasts currMoveDuration × movementMagnitude, so
    /// at 0.2 a one-unit walk takes 0.2 s.
    /// </summary>
    public float moveDuration = 0.2f;
    /// <summary>
    /// Duration used by MovePlayer for the current move. Push, wind, fall and void-jump setups
    /// overwrite it, and several arrival paths restore it to moveDuration.
    /// </summary>
    private float currMoveDuration = 0.2f;
    /// <summary>
    /// Duration last passed to MoveNow; it is copied into currMoveDuration for that push step.
    /// </summary>
    private float pushMoveDuration = 0.6f;
    /// <summary>
    /// Divides moveDuration for the fall leg of a two-leg move. With 0.2 and 1.4, each unit of drop
    /// takes about 0.143 s. A Bridge or Jump player in the middle of an action keeps its current
    /// duration instead.
    /// </summary>
    public float fallSpeedMultiplier = 1.4f;
    private PlayerInput pInput;
    private Transformation transformation;

    private MorphState state = MorphState.Inactive;
    private float startTime;
    /// <summary>
    /// Direction of the last push, jump, bridge or wind move, stored as an integer. A pushed player
    /// adopts its pusher's value, and a bridge uses it to know which side it spans and which way a
    /// neighbouring bridge must face.
    /// </summary>
    private int lastDirection = 0;
    /// <summary>
    /// True while MovePlayer animates a path. SetMovement is not started from input until it
    /// clears. Other players read it through Moving and refuse to push, climb onto or land on a
    /// moving player.
    /// </summary>
    private bool moving = false;
    /// <summary>
    /// Cleared when a jump, bridge or fall begins. The arrival branch that finishes those actions
    /// runs only while it is false. Update's Checking case also needs it to be false.
    /// </summary>
    private bool grounded = true;
    /// <summary>
    /// Target of the current leg. Vector3.zero means no move is pending: MovePlayer does nothing
    /// while it is zero, and arrivals and cancels reset it to zero.
    /// </summary>
    private Vector3 newPosition;
    /// <summary>
    /// Start of the current leg. A move cancelled because another player is climbing on this one
    /// snaps back here.
    /// </summary>
    private Vector3 oldPosition;
    /// <summary>
    /// Second target that MovePlayer starts towards once newPosition is reached, such as the
    /// landing spot of a step off a ledge. For bridge and jump arcs it is only a curve control
    /// point and is zeroed when the curve ends. Zero means there is no second leg.
    /// </summary>
    private Vector3 fallPosition;
    /// <summary>
    /// Extra Bezier control point that gives jumps and bridge moves their arc.
    /// </summary>
    private Vector3 topPosition;
    /// <summary>
    /// Factor multiplied into the move duration. Arcs divide the sum of their segment lengths by
    /// 1.7, or by 1.2 for a jump into the void. MovePlayer clamps the factor to 1..1000.
    /// </summary>
    private float movementMagnitude = 1f;
    private PlayerBind bindVertically;
    /// <summary>
    /// While true and a binder is set, Update pins this player's y to the binder every frame, so it
    /// rides moving blocks or players.
    /// </summary>
    private bool verticallyBound = false;
    /// <summary>
    /// Object currently ridden. For a pushable object the offset above it is verticalBinderHeight;
    /// for anything else it is 1 unit.
    /// </summary>
    private Transform verticalBinder;
    /// <summary>
    /// Offset above a pushable binder, measured when the binding is made, either from a ray hit or
    /// from the player's own height.
    /// </summary>
    private float verticalBinderHeight;
    /// <summary>
    /// Binder to switch to when the current move ends. It is used when stepping from one ridden
    /// object to another.
    /// </summary>
    private Transform nextBinder;
    /// <summary>
    /// Player that was directly ahead when this pusher let go of the input mid-push. Update
    /// deactivates it once this player is idle in Push shape.
    /// </summary>
    private Transform tempPlayer;

    public Transform body;
    public Animator pushAnimator;
    public Animator bridgeAnimator;
    public Animator jumpAnimator;
    public Animator weightAnimator;
    /// <summary>
    /// True from BeginMorph until SetMorph. It blocks animation writes, new morphs and several
    /// movement paths.
    /// </summary>
    private bool morphing = false;
    private bool dead = false;
    /// <summary>
    /// Set while a non-heavy player is in wind and is not acting as a bridge. It blocks walking
    /// input. Unwind, a frame without wind, or landing with unwindAtArrival set clears it.
    /// </summary>
    private bool winded = false;
    /// <summary>
    /// Set by another player that starts moving onto this one and cleared when that move ends.
    /// While it is set, this player's own move is cancelled in MovePlayer, and others will not step
    /// or jump onto it.
    /// </summary>
    private bool gettingClimbed;
    /// <summary>
    /// Player whose GettingClimbed flag this one set when moving onto it. It is released when this
    /// move ends or is cancelled.
    /// </summary>
    private Transform climbTarget;
    /// <summary>
    /// Marker object spawned at this move's destination by SpawnProxy and destroyed when the move
    /// ends or is cancelled.
    /// </summary>
    private Transform proxyTarget;
    /// <summary>
    /// True while the current move was started by WindPush. It stops a second wind step from
    /// starting, and the normal duration is restored on arrival.
    /// </summary>
    private bool windMove = false;
    /// <summary>
    /// Set by WindPush in a frame where the downwind cell is free. Update copies it to lastWind and
    /// clears it once per frame.
    /// </summary>
    private bool currentWind = false;
    private bool lastWind = false;
    /// <summary>
    /// Set when a winded player starts a jump up, so that its wind state is cleared when it lands.
    /// </summary>
    private bool unwindAtArrival;
    /// <summary>
    /// Index passed to WindPush; 0 means the player is not in wind. AheadOnWind compares it with
    /// another player's index.
    /// </summary>
    private int windOrder = 0;
    public Collider2D bodyCollider;
    /// <summary>
    /// Whether the player is on a level exit, either a door or an Altar-layer collider. It is
    /// written only through the AtLevelExit setter.
    /// </summary>
    private bool atLevelExit;

    public MorphState State
    {
        get { return state; }
    }
    public int LastDirection
    {
        get { return lastDirection; }
    }
    public bool Moving
    {
        get { return moving; }
    }
    public bool IsDead
    {
        get { return dead; }
    }
    /// <summary>
    /// Writes the dead flag directly, without the effects or the scene reload that Dead starts.
    /// Update then stops after MovePlayer, and most animation calls are ignored.
    /// </summary>
    public bool StopMoving
    {
        set { dead = value;}
    }
    public bool Winded
    {
        get { return winded; }
    }
    public bool GettingClimbed
    {
        get { return gettingClimbed; }
        set { gettingClimbed = value; }
    }
    /// <summary>
    /// True when this player is not in wind (windOrder 0) or its wind index is at least order. For
    /// example, windOrder 3 with order 2 gives true, and windOrder 1 with order 2 gives false. A
    /// jumping player refuses to climb onto a player for which this is false.
    /// </summary>
    public bool AheadOnWind(int order)
    {
        return windOrder >= order || windOrder == 0;
    }
    public bool AtLevelExit
    {
        get {return atLevelExit;}
        // Only a real change notifies the DoorSlotManager, but the sound and collider logic run on
        // every assignment. On arrival the door sound plays unless the ExitManager reports that
        // all players are already on the exit. In scenes with no object named Altar, the body
        // collider is turned off while on the exit and back on when leaving.
        private set
        {
            if (atLevelExit != value)
            {
                FindObjectOfType<DoorSlotManager>().DoorTouch(this, value);
            }
            atLevelExit = value;
            if (value)
            {
                if (!FindObjectOfType<ExitManager>().AllPlayersOnExit())
                {
                    SFX.PlayAudio("Door");
                }
            }
            if (!GameObject.Find("Altar"))
            {
                bodyCollider.enabled = !atLevelExit;
            }
        }
    }

    /// <summary>
    /// Caches the sibling input and shape components and starts with the inspector's move duration.
    /// </summary>
    private void Awake()
    {
        pInput = GetComponent<PlayerInput>();
        transformation = GetComponent<Transformation>();
        currMoveDuration = moveDuration;
    }

    private void Update()
    {
        // A started move keeps being animated even after death, so the player finishes its leg
        // before the dead check below stops everything else.
        if (moving)
            MovePlayer();
        if (dead)
            return;
        if (verticalBinder != null)
        {
            // Riding: pin y to the binder's top each frame so the player follows a moving block or
            // player. Horizontal position is left alone.
            if (verticallyBound)
            {
                if (verticalBinder.CompareTag(Tags.PUSHABLE_OBJECT))
                {
                    transform.position = new Vector2(transform.position.x, verticalBinder.position.y + verticalBinderHeight);
                }
                else
                    transform.position = new Vector2(transform.position.x, verticalBinder.position.y + 1f);
            }
            // While a bound move is in flight, keep its end height matched to the binder's current
            // height so a landing on a moving object does not miss it. A jumping player aims at
            // nextBinder when one is queued, and a zero verticalBinderHeight falls back to 1 unit.
            if ((bindVertically == PlayerBind.Binded)
            && newPosition != Vector3.zero)
            {
                if (nextBinder != null
                && transformation.MorphMode == Transformation.MorphModes.Jump)
                {
                    if (nextBinder.CompareTag(Tags.PUSHABLE_OBJECT))
                    {
                        if (verticalBinderHeight != 0)
                            newPosition.y = nextBinder.position.y + verticalBinderHeight;
                        else
                            newPosition.y = nextBinder.position.y + 1f;
                    }
                }
                else
                {
                    if (verticalBinder.CompareTag(Tags.PUSHABLE_OBJECT))
                    {
                        newPosition.y = verticalBinder.position.y + verticalBinderHeight;
                    }
                    else
                        newPosition.y = verticalBinder.position.y + 1f;
                }
            }
        }
        // Horizontal input starts a move only when the player is not already moving.
        if (pInput.HAxis != 0 && !moving)
        {
            SetMovement();
        }
        else if (transformation.MorphMode == Transformation.MorphModes.Push && !moving)
        {
            // Without input, a Push-shaped player advances its push phase one step per frame.
            // Inactive releases tempPlayer. Deactivating becomes Inactive. Activating becomes
            // Deactivating and passes the release on through SetMovement. An airborne Checking
            // player with no control re-runs SetMovement.
            if (state == MorphState.Inactive)
            {
                SetAnimationValue("Status", AnimationType.Idle);
                if (tempPlayer != null)
                {
                    // Releases the player this one was pushing when the input was dropped
                    // mid-push.
                    tempPlayer.GetComponent<PlayerMovement>().Deactivate();
                    tempPlayer = null;
                }
            }
            else if (state == MorphState.Deactivating)
            {
                state = MorphState.Inactive;
            }
            else if (state == MorphState.Activating)
            {
                state = MorphState.Deactivating;
                SetMovement();
            }
            else if (state == MorphState.Checking && pInput.NoControl() && !grounded)
            {
                SetMovement();
            }
        }
        // Falling below y = −2 counts as leaving the level. Void falls target y = −3, so they end
        // here in death.
        if (transform.position.y < -2f)
            Dead();
        // Wind edge detection. WindPush sets currentWind during a frame and this block copies it
        // to lastWind and clears it. The first frame without a WindPush call after one with it
        // clears winded and windOrder.
        if (!currentWind && lastWind)
        {
            winded = false;
            windOrder = 0;
        }
        lastWind = currentWind;
        if (currentWind)
            currentWind = false;
    }

    /// <summary>
    /// Starts a shape change when no action is under way, or at any time in Bridge shape so that an
    /// active bridge can morph. Crushed is evaluated first, and it can itself kill the player. A
    /// player that is already morphing is refused.
    /// </summary>
    void Action()
    {
        if (state == MorphState.Inactive
        || transformation.MorphMode == Transformation.MorphModes.Bridge)
        {
            if (!Crushed())
                if (!morphing)
                    StartCoroutine(BeginMorph());
        }
    }

    /// <summary>
    /// Coroutine that runs the first half of a shape change. SetMorph, called later, clears
    /// morphing and plays MorphEnd.
    /// </summary>
    IEnumerator BeginMorph()
    {
        if (morphing || dead)
            yield break ;
        GetComponent<ShadowSystem>().MorphEffect(0.3f);
        SFX.PlayAudio("Morph");
        // PlayAnimation ignores calls while morphing, so the Morph clip has to start before the
        // flag is raised.
        PlayAnimation("Morph", transformation.MorphMode);
        morphing = true;
        // Keeps the shape from before ChangeModeNow, so the wait below watches the animator that
        // is actually playing Morph.
        Transformation.MorphModes target = transformation.MorphMode;
        transformation.ChangeModeNow();
        // Yields one frame after ChangeModeNow before reading the animator, because Animator.Play
        // takes effect on the animator's next update.
        yield return null;
        var animator = pushAnimator;
        switch (target)
        {
            case Transformation.MorphModes.Weight:
                animator = weightAnimator;
                break ;
            case Transformation.MorphModes.Jump:
                animator = jumpAnimator;
                break ;
            case Transformation.MorphModes.Bridge:
                animator = bridgeAnimator;
                // Leaving bridge shape drops the player out of the gap it spans, together with a
                // chained bridge ahead, via DetachBridge.
                DetachBridge();
                break ;
        }
        var stateInfo = animator.GetCurrentAnimatorStateInfo(0);
        // Polls layer 0 once per frame until it leaves the Morph state. TransformNow is skipped if
        // the player died while waiting.
        while (stateInfo.IsName("Base.Morph"))
        {
            stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            yield return null;
        }
        if (dead)
            yield break ;
        transformation.TransformNow();
    }

    /// <summary>
    /// True only while the push animator's object is active and its base layer is in the Push
    /// state. MovePlayer uses it to keep the push pose while input is held.
    /// </summary>
    bool IsPushing()
    {
        if (pushAnimator.gameObject.activeSelf)
        {
            if (pushAnimator.GetCurrentAnimatorStateInfo(0).IsName("Base.Push"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes an AnimationType code into an integer parameter of the current shape's animator. It
    /// is ignored while morphing. It is also ignored while dead, unless the player is on the level
    /// exit, so the idle pose can still be set there.
    /// </summary>
    void SetAnimationValue(string parameter, AnimationType id)
    {
        if (morphing || (dead && !AtLevelExit))
            return;
        var animator = pushAnimator;
        switch (transformation.MorphMode)
        {
            case Transformation.MorphModes.Weight:
                animator = weightAnimator;
                break ;
            case Transformation.MorphModes.Jump:
                animator = jumpAnimator;
                break ;
            case Transformation.MorphModes.Bridge:
                animator = bridgeAnimator;
                break ;
        }
        animator.SetInteger(parameter, (int)id);
        // Writing Jump starts SetCanJump(false, true), which lowers CanJump at the end of this
        // frame. Callers then start SetCanJump(true, false), which raises it immediately because a
        // coroutine runs synchronously up to its first yield. The result is that CanJump is true
        // only for the rest of the current frame.
        if (id == AnimationType.Jump)
            StartCoroutine(SetCanJump(false, true));
    }

    /// <summary>
    /// Sets the jump animator's CanJump flag, optionally waiting until the end of the frame. The
    /// morphing and dead check happens when the coroutine starts, before the wait.
    /// </summary>
    IEnumerator SetCanJump(bool state, bool waitFrameEnd)
    {
        if (morphing || dead)
            yield break;
        if (waitFrameEnd)
            yield return new WaitForEndOfFrame();
        jumpAnimator.SetBool("CanJump", state);
        yield return null;
    }

    /// <summary>
    /// Plays a named state on the animator of the given shape, which need not be the current shape;
    /// BeginMorph passes the shape from before the change. Skipped while morphing or dead.
    /// </summary>
    void PlayAnimation(string name, Transformation.MorphModes target)
    {
        if (morphing || dead)
            return;
        var animator = pushAnimator;
        switch (target)
        {
            case Transformation.MorphModes.Weight:
                animator = weightAnimator;
                break ;
            case Transformation.MorphModes.Jump:
                animator = jumpAnimator;
                break ;
            case Transformation.MorphModes.Bridge:
                animator = bridgeAnimator;
                break ;
        }
        animator.Play(name);
    }

    /// <summary>
    /// Finishes a shape change. It writes a Morph blend value into the first active shape animator,
    /// checked in this order: weight 0, push 0.3, bridge 0.6, jump 1. It then clears morphing so
    /// animations and movement resume, and plays MorphEnd for the current shape. A dead player is
    /// left untouched.
    /// </summary>
    public void SetMorph()
    {
        if (dead)
            return ;
        if (weightAnimator.gameObject.activeSelf)
            weightAnimator.SetFloat("Morph", 0f);
        else if (pushAnimator.gameObject.activeSelf)
            pushAnimator.SetFloat("Morph", 0.3f);
        else if (bridgeAnimator.gameObject.activeSelf)
            bridgeAnimator.SetFloat("Morph", 0.6f);
        else if (jumpAnimator.gameObject.activeSelf)
            jumpAnimator.SetFloat("Morph", 1f);
        morphing = false;
        // Transformation is looked up here if it has not been cached yet.
        if (transformation == null)
            transformation = GetComponent<Transformation>();
        PlayAnimation("MorphEnd", transformation.MorphMode);
    }

    /// <summary>
    /// Entry point for another PlayerMovement that pushes this one. A Push-shaped player still
    /// finishing its own push step waits for it through WaitInactiveToPush. A resting, checking or
    /// activating one that is not moving takes the pusher's direction, enters Checking and runs
    /// SetMovement, which either passes the push to whatever is ahead or, with free space, returns
    /// to Inactive. The step itself is made by MoveNow. Other shapes ignore the push.
    /// </summary>
    public void GetPushed(PlayerMovement pusher)
    {
        if (transformation.MorphMode == Transformation.MorphModes.Push && state == MorphState.Activating && moving)
        {
            StartCoroutine(WaitInactiveToPush(pusher));
        }
        else if (transformation.MorphMode == Transformation.MorphModes.Push && (state == MorphState.Checking || state == MorphState.Inactive || state == MorphState.Activating) && !moving)
        {
            lastDirection = pusher.LastDirection;
            state = MorphState.Checking;
            SetMovement();
        }
    }

    /// <summary>
    /// Checks once at the end of each frame and calls GetPushed again once this player stops moving
    /// or leaves Push shape.
    /// </summary>
    IEnumerator WaitInactiveToPush(PlayerMovement pusher)
    {
        while (transformation.MorphMode == Transformation.MorphModes.Push && (state != MorphState.Checking || state != MorphState.Inactive) && moving)
        {
            yield return new WaitForEndOfFrame();
        }
        GetPushed(pusher);
    }

    /// <summary>
    /// Releases a push. A Push-shaped player that is not Inactive becomes Deactivating and runs
    /// SetMovement, which sets it Inactive and calls Deactivate on a player directly ahead, so the
    /// release travels down the row.
    /// </summary>
    public void Deactivate()
    {
        if (transformation.MorphMode == Transformation.MorphModes.Push && state != MorphState.Inactive)
        {
            state = MorphState.Deactivating;
            SetMovement();
        }
    }

    /// <summary>
    /// Checks the cell one unit above the player. Another player there, unless it is an active
    /// bridge, makes this return true with the idle pose. A pushable surface there kills the player
    /// and also returns true. Any other collider, or none, returns false.
    /// </summary>
    public bool Crushed()
    {
        // Inverted mask: every layer except Enemy and Spike. The same mask is built in several
        // methods below.
        LayerMask mask = 1 << LayerMask.NameToLayer("Enemy");
        mask = mask | 1 << LayerMask.NameToLayer("Spike");
        mask = ~mask;
        Vector2 boxSize = new Vector2(0.2f, 0.2f);
        var right = Physics2D.OverlapBox(transform.position + Vector3.up, boxSize, 0f, mask);
        if (right != null)
        {
            if (right.transform.CompareTag(Tags.PLAYER))
            {
                var p = right.GetComponent<PlayerMovement>();
                if (p.state != MorphState.Active || p.transformation.MorphMode != Transformation.MorphModes.Bridge)
                {
                    SetAnimationValue("Status", AnimationType.Idle);
                    return true;
                }
            }
            else if (right.transform.CompareTag(Tags.PUSHABLE_SURFACE))
            {
                SetAnimationValue("Status", AnimationType.Idle);
                Dead();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Turns an active bridge back into a falling player. It first detaches a bridge directly ahead
    /// that faces the same way, so a chain of bridges collapses together. It then plays BridgeEnd,
    /// turns the body away from the gap, casts a ray down to find the landing, and sets up a
    /// one-leg fall that MovePlayer ends as Inactive.
    /// </summary>
    public void DetachBridge()
    {
        if (transformation.MorphMode == Transformation.MorphModes.Bridge && state == MorphState.Active)
        {
            LayerMask mask = 1 << LayerMask.NameToLayer("Enemy");
            mask = mask | 1 << LayerMask.NameToLayer("Spike");
            mask = ~mask;
            Vector2 boxSize = new Vector2(0.2f, 0.2f);
            var right = Physics2D.OverlapBox(transform.position + Vector3.right * lastDirection * 0.75f, boxSize, 0f, mask);
            if (right != null && right.transform.CompareTag(Tags.PLAYER))
            {
                var p = right.GetComponent<PlayerMovement>();
                if (p.LastDirection == lastDirection)
                    p.DetachBridge();
            }
            var checkDistance = 1.7f;
            SetAnimationValue("Status", AnimationType.Idle);
            PlayAnimation("BridgeEnd", transformation.MorphMode);
            // Faces the body away from lastDirection when it currently faces that way.
            if (lastDirection != 0)
                if (body.localScale.x == lastDirection)
                    body.localScale = new Vector3(-lastDirection, body.localScale.y, body.localScale.z);
            moving = true;
            grounded = false;
            // The old binder is dropped first; the landing search below records the new one.
            verticalBinder = null;
            startTime = Time.time;
            oldPosition = transform.position;
            topPosition = oldPosition;
            // Takes the first hit that is not an enemy or trap and is not a player with this
            // object's name, which also skips this player's own collider.
            var hitA = Physics2D.RaycastAll(transform.position, -Vector3.up);
            var hit = new RaycastHit2D();
            foreach (var hitC in hitA)
            {
                if (hitC.transform != null && !hitC.transform.CompareTag(Tags.ENEMY) && !hitC.transform.CompareTag(Tags.TRAP))
                {
                    if (!hitC.transform.CompareTag(Tags.PLAYER) || hitC.transform.name != transform.name)
                    {
                        hit = hitC;
                        break ;
                    }
                }
            }
            if (hit.transform != null)
            {
                fallPosition = transform.position;
                // Surface and trap hits are measured from their parent, and the landing is one
                // unit above it. Other hits land half a unit above the hit point.
                if (hit.transform.CompareTag(Tags.SURFACE) || hit.transform.CompareTag(Tags.TRAP))
                {
                    fallPosition.y = hit.transform.parent.position.y + 1f;
                    if (verticalBinder != null)
                    {
                        bindVertically = PlayerBind.Unbind;
                    }
                }
                else
                {
                    fallPosition.y = hit.point.y + 0.5f;
                    if (hit.transform.CompareTag(Tags.WEIGHT_SURFACE)
                    || hit.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                    || hit.transform.CompareTag(Tags.PLAYER))
                    {
                        if (verticalBinder == null)
                        {
                            // Riding target for the landing. A player becomes the binder itself
                            // and is flagged as being climbed. A pushable surface binds its parent
                            // with the exact offset above it. A weight surface binds its parent
                            // one unit up.
                            bindVertically = PlayerBind.Bind;
                            if (hit.transform.CompareTag(Tags.PLAYER))
                            {
                                var p = hit.transform.GetComponent<PlayerMovement>();
                                p.GettingClimbed = true;
                                climbTarget = p.transform;
                                verticalBinder = hit.transform;
                                fallPosition.y = verticalBinder.position.y + 1f;
                            }
                            else if (hit.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                            {
                                verticalBinder = hit.transform.parent;
                                verticalBinderHeight = hit.point.y + 0.5f - verticalBinder.position.y;
                                fallPosition.y = hit.point.y + 0.5f;
                                newPosition = fallPosition;
                            }
                            else
                            {
                                verticalBinder = hit.transform.parent;
                                fallPosition.y = verticalBinder.position.y + 1f;
                            }
                        }
                        else
                        {
                            bindVertically = PlayerBind.Unbind;
                            if (hit.transform.CompareTag(Tags.PLAYER))
                            {
                                var p = hit.transform.GetComponent<PlayerMovement>();
                                p.GettingClimbed = true;
                                climbTarget = p.transform;
                                nextBinder = hit.transform;
                                fallPosition.y = nextBinder.position.y + 1f;
                            }
                            else if (hit.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                            {
                                nextBinder = hit.transform.parent;
                                verticalBinderHeight = hit.point.y + 0.5f - nextBinder.position.y;
                                fallPosition.y = hit.point.y + 0.5f;
                            }
                            else
                            {
                                nextBinder = hit.transform.parent;
                                fallPosition.y = nextBinder.position.y + 1f;
                            }
                        }
                    }
                }
            }
            else
            {
                fallPosition = transform.position;
                // No ground at all: the fall ends at y = −3, below Update's death line.
                fallPosition.y = -3f;
                if (verticalBinder != null)
                {
                    bindVertically = PlayerBind.Unbind;
                }
            }
            // newPosition equals fallPosition and topPosition equals oldPosition, so only the drop
            // counts. A 3.4-unit fall gives 3.4 / 1.7 = 2. A 1-unit drop gives about 0.59, which
            // MovePlayer raises to 1.
            newPosition = fallPosition;
            movementMagnitude = (newPosition - fallPosition).magnitude;
            movementMagnitude += (fallPosition - topPosition).magnitude;
            movementMagnitude += (topPosition - oldPosition).magnitude;
            movementMagnitude /= checkDistance;
            state = MorphState.Deactivating;
        }
    }

    /// <summary>
    /// Moves a Push-shaped player one unit in lastDirection over pushDuration seconds. It runs only
    /// when the player is not Inactive and not already moving. Activating marks it as mid-push so
    /// that GetPushed waits for it. Before starting, it probes the cell ahead and the ground beyond
    /// to decide whether the step ends in a drop.
    /// </summary>
    public void MoveNow(float pushDuration)
    {
        if (transformation.MorphMode == Transformation.MorphModes.Push && state != MorphState.Inactive && !moving)
        {
            LayerMask mask = 1 << LayerMask.NameToLayer("Enemy");
            mask = mask | 1 << LayerMask.NameToLayer("Spike");
            mask = ~mask;
            // The push sound plays only for a player holding the input, not for players carried
            // along by the push.
            if (pInput.HAxis != 0)
                SFX.PlayAudio("Push");
            moving = true;
            startTime = Time.time;
            state = MorphState.Activating;
            oldPosition = transform.position;
            newPosition = oldPosition + Vector3.right * lastDirection;
            movementMagnitude = (newPosition - oldPosition).magnitude;
            pushMoveDuration = pushDuration;
            currMoveDuration = pushMoveDuration;
            Vector2 boxSize = new Vector2(0.2f, 0.2f);
            // right probes the cell ahead at body height. rightDown probes the ground under that
            // cell, one ahead and 0.75 down.
            var right = Physics2D.OverlapBox(transform.position + Vector3.right * lastDirection * 0.75f, boxSize, 0f, mask);
            var rightDown = Physics2D.OverlapBox(transform.position - Vector3.up * 0.75f + Vector3.right * lastDirection, boxSize, 0f, mask);
            // No ground ahead, or a single collider filling both probes, means the step may end in
            // a drop. The code then looks down from just below the next cell.
            if (rightDown == null || right == rightDown)
            {
                var hit = Physics2D.Raycast(transform.position - Vector3.up + Vector3.right * lastDirection, -Vector3.up);
                // In that case the first ray hit is skipped and the second one used. A single hit
                // or none counts as no ground.
                if (right == rightDown)
                {
                    var hitA = Physics2D.RaycastAll(transform.position - Vector3.up + Vector3.right * lastDirection, -Vector3.up);
                    if (hitA.Length <= 1)
                        hit = new RaycastHit2D();
                    else
                        hit = hitA[1];
                }
                if (hit.transform != null)
                {
                    // Landing rules match DetachBridge. Surfaces land one unit above their parent.
                    // Other hits land half a unit above the hit point. Weight, pushable and player
                    // hits become the new binder or the next one.
                    fallPosition = transform.position + Vector3.right * lastDirection;
                    if (hit.transform.CompareTag(Tags.SURFACE))
                    {
                        fallPosition.y = hit.transform.parent.position.y + 1f;
                        if (verticalBinder != null)
                        {
                            bindVertically = PlayerBind.Unbind;
                            nextBinder = hit.transform;
                        }
                    }
                    else
                    {
                        fallPosition.y = hit.point.y + 0.5f;
                        if (hit.transform.CompareTag(Tags.WEIGHT_SURFACE)
                        || hit.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                        || hit.transform.CompareTag(Tags.PLAYER))
                        {
                            if (verticalBinder == null)
                            {
                                bindVertically = PlayerBind.Bind;
                                if (hit.transform.CompareTag(Tags.PLAYER))
                                    verticalBinder = hit.transform;
                                else
                                    verticalBinder = hit.transform.parent;
                                fallPosition.y = verticalBinder.position.y + 1f;
                            }
                            else
                            {
                                bindVertically = PlayerBind.Unbind;
                                if (hit.transform.CompareTag(Tags.PLAYER))
                                    nextBinder = hit.transform;
                                else
                                    nextBinder = hit.transform.parent;
                                fallPosition.y = nextBinder.position.y + 1f;
                            }
                        }
                    }
                }
                else
                {
                    // No ground below the next cell: the drop ends at y = −3.
                    fallPosition = transform.position + Vector3.right * lastDirection * 1f;
                    fallPosition.y = -3f;
                    if (verticalBinder != null)
                        bindVertically = PlayerBind.Unbind;
                }
            }
            else if (rightDown != null && rightDown.transform.name == Tags.SURFACE && verticalBinder != null)
            {
                bindVertically = PlayerBind.Unbind;
                nextBinder = rightDown.transform;
            }
        }
    }

    /// <summary>
    /// Clears the wind state immediately and restores the normal step duration. Does nothing if the
    /// player was not winded.
    /// </summary>
    public void Unwind()
    {
        if (winded)
        {
            winded = false;
            windOrder = 0;
            currMoveDuration = moveDuration;
        }
    }

    /// <summary>
    /// Applies one frame of wind blowing in windDirection. Non-heavy players that are not acting as
    /// a bridge are marked winded with windIndex as their order, and currentWind is set only if the
    /// downwind cell is free. An idle, non-Weight, non-bridging player with a free downwind cell
    /// that is not already wind-moving starts a one-unit step. The step lasts 5 / windDuration
    /// seconds per unit, so windDuration 10 gives 0.5 s. A drop is set up if there is no ground
    /// beyond.
    /// </summary>
    public void WindPush(float windDuration, int windDirection, int windIndex)
    {
        LayerMask mask = 1 << LayerMask.NameToLayer("Enemy");
        mask = mask | 1 << LayerMask.NameToLayer("Spike");
        mask = ~mask;
        var isBridgeMoving = false;
        isBridgeMoving = (transformation.MorphMode == Transformation.MorphModes.Bridge)
        && (state == MorphState.Active || state == MorphState.Deactivating || state == MorphState.Activating);
        Vector2 boxSize = new Vector2(0.2f, 0.2f);
        var right = Physics2D.OverlapBox(transform.position + Vector3.right * windDirection * 0.75f, boxSize, 0f, mask);
        if (!transformation.IsHeavy && !isBridgeMoving)
        {
            winded = true;
            windOrder = windIndex;
        }
        if (!transformation.IsHeavy && right == null && !isBridgeMoving)
            currentWind = true;
        if (transformation.MorphMode != Transformation.MorphModes.Weight
        && !windMove
        && !moving
        && !isBridgeMoving
        && right == null)
        {
            moving = true;
            windMove = true;
            startTime = Time.time;
            lastDirection = windDirection;
            oldPosition = transform.position;
            newPosition = oldPosition + Vector3.right * lastDirection;
            movementMagnitude = (newPosition - oldPosition).magnitude;
            currMoveDuration = 5f / windDuration;
            var rightDown = Physics2D.OverlapBox(transform.position - Vector3.up * 0.75f + Vector3.right * lastDirection, boxSize, 0f, mask);
            if (rightDown == null)
            {
                // Casts down from below the next cell, up to 100 units, through the mask. The
                // first hit that is not a player with this object's name is the landing.
                var hitA = Physics2D.RaycastAll(transform.position - Vector3.up + Vector3.right * lastDirection, -Vector3.up, 100f, mask);
                var hit = new RaycastHit2D();
                foreach (var hitC in hitA)
                {
                    if (hitC.transform != null)
                    {
                        if (!hitC.transform.CompareTag(Tags.PLAYER) || hitC.transform.name != transform.name)
                        {
                            hit = hitC;
                            break ;
                        }
                    }
                }
                if (hit.transform != null)
                {
                    fallPosition = newPosition;
                    if (hit.transform.CompareTag(Tags.SURFACE) || hit.transform.CompareTag(Tags.TRAP))
                    {
                        fallPosition.y = hit.transform.parent.position.y + 1f;
                        if (verticalBinder != null)
                        {
                            bindVertically = PlayerBind.Unbind;
                        }
                    }
                    else
                    {
                        fallPosition.y = hit.point.y + 0.5f;
                        if (hit.transform.CompareTag(Tags.WEIGHT_SURFACE)
                        || hit.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                        || hit.transform.CompareTag(Tags.PLAYER))
                        {
                            if (verticalBinder == null)
                            {
                                bindVertically = PlayerBind.Bind;
                                if (hit.transform.CompareTag(Tags.PLAYER))
                                {
                                    verticalBinder = hit.transform;
                                    fallPosition.y = verticalBinder.position.y + 1f;
                                }
                                else if (hit.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                {
                                    verticalBinder = hit.transform.parent;
                                    verticalBinderHeight = hit.point.y + 0.5f - verticalBinder.position.y;
                                    fallPosition.y = hit.point.y + 0.5f;
                                    newPosition = fallPosition;
                                }
                                else
                                {
                                    verticalBinder = hit.transform.parent;
                                    fallPosition.y = verticalBinder.position.y + 1f;
                                }
                            }
                            else
                            {
                                bindVertically = PlayerBind.Unbind;
                                if (hit.transform.CompareTag(Tags.PLAYER))
                                {
                                    nextBinder = hit.transform;
                                    fallPosition.y = nextBinder.position.y + 1f;
                                }
                                else if (hit.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                {
                                    nextBinder = hit.transform.parent;
                                    verticalBinderHeight = hit.point.y + 0.5f - nextBinder.position.y;
                                    fallPosition.y = hit.point.y + 0.5f;
                                }
                                else
                                {
                                    nextBinder = hit.transform.parent;
                                    fallPosition.y = nextBinder.position.y + 1f;
                                }
                            }
                        }
                    }
                    // A step that ends in a drop runs at the normal duration instead of the wind
                    // duration. The fall leg in MovePlayer may shorten it further.
                    currMoveDuration = moveDuration;
                }
                else
                {
                    fallPosition = newPosition;
                    fallPosition.y = -3f;
                    if (verticalBinder != null)
                        bindVertically = PlayerBind.Unbind;
                    currMoveDuration = moveDuration;
                }
            }
        }
    }

    /// <summary>
    /// Advances the current move by one frame and, on arrival, settles the state. Progress t is the
    /// elapsed time divided by currMoveDuration × movementMagnitude, and the curve used depends on
    /// shape and state. A non-zero fallPosition adds a second leg that starts when the first ends.
    /// When the last leg ends, the player is placed on newPosition, pending bindings are applied,
    /// the proxy marker and the climb flag are released, and contact with the exit, enemies and
    /// traps is checked.
    /// </summary>
    void MovePlayer()
    {
        if (newPosition != Vector3.zero)
        {
            // Another player has started moving onto this one. The move is abandoned at once: the
            // player snaps back to its start cell and all targets are cleared. The binder is kept
            // only if the player was already riding it.
            if (GettingClimbed)
            {
                SetAnimationValue("Status", AnimationType.Idle);
                moving = false;
                transform.position = oldPosition;
                newPosition = Vector3.zero;
                topPosition = Vector3.zero;
                fallPosition = Vector3.zero;
                state = MorphState.Inactive;
                grounded = true;
                nextBinder = null;
                if (!verticallyBound)
                {
                    bindVertically = PlayerBind.Unbinded;
                    verticalBinder = null;
                }
                if (proxyTarget != null)
                {
                    Destroy(proxyTarget.gameObject);
                    proxyTarget = null;
                }
                if (climbTarget != null)
                {
                    var p = climbTarget.GetComponent<PlayerMovement>();
                    p.GettingClimbed = false;
                    climbTarget = null;
                }
                return ;
            }
            // A move never takes less than one currMoveDuration. For example, the 0.59 factor of a
            // short bridge drop becomes 1.
            movementMagnitude = Mathf.Clamp(movementMagnitude, 1, 1000);
            // Checked on every frame of the move, not only on arrival. Touching an enemy or trap
            // kills at once, and overlapping an Altar-layer collider marks the exit.
            var cs = Physics2D.OverlapBoxAll(transform.position, new Vector2(0.8f, 0.8f), 0f);
            foreach (var c in cs)
            {
                if (c.transform.gameObject.layer == LayerMask.NameToLayer("Altar") && !AtLevelExit)
                {
                    AtLevelExit = true;
                }
                if (c.transform.CompareTag(Tags.ENEMY) || c.transform.CompareTag(Tags.TRAP))
                {
                    Dead();
                    return ;
                }
            }
            // Example: currMoveDuration 0.2 and factor 1.45 give a 0.29 s move, so after 0.145 s t
            // is 0.5. t can pass 1 on the last frame, and the arrival block below places the
            // player exactly on its target in the same call.
            var distanceCovered = (Time.time - startTime) / (currMoveDuration * movementMagnitude);
            // Bridge arcs, jump arcs and a push Deactivating leg are drawn as one curve. Zeroing
            // fallPosition when the curve ends stops the arrival block from treating the control
            // point as a second leg.
            if ((state == MorphState.Activating || state == MorphState.Deactivating)
            && transformation.MorphMode == Transformation.MorphModes.Bridge)
            {
                transform.position = CubicBezierPoint(distanceCovered, oldPosition, topPosition, fallPosition, newPosition);
                if (distanceCovered >= 1)
                {
                    fallPosition = Vector3.zero;
                }
            }
            else if (state == MorphState.Deactivating && transformation.MorphMode == Transformation.MorphModes.Push)
            {
                transform.position = CubicBezierPoint(distanceCovered, oldPosition, topPosition, fallPosition, newPosition);
                if (distanceCovered >= 1)
                {
                    fallPosition = Vector3.zero;
                }
            }
            else if (state == MorphState.Activating && transformation.MorphMode == Transformation.MorphModes.Jump)
            {
                // A jump stops riding, so Update no longer pins y while the player is in the air.
                verticallyBound = false;
                transform.position = CubicBezierPoint(distanceCovered, oldPosition, topPosition, fallPosition, newPosition);
                if (distanceCovered >= 1)
                {
                    fallPosition = Vector3.zero;
                    SetAnimationValue("Status", AnimationType.Idle);
                }
            }
            else if (state == MorphState.Deactivating && transformation.MorphMode == Transformation.MorphModes.Jump)
            {
                transform.position = QuadraticBezierPoint(distanceCovered, oldPosition, fallPosition, newPosition);
                if (distanceCovered >= 1)
                {
                    fallPosition = Vector3.zero;
                    SetAnimationValue("Status", AnimationType.Idle);
                }
            }
            else if (fallPosition != Vector3.zero)
            {
                // First leg of a two-leg move, such as stepping, being pushed or being blown off a
                // ledge. It hops towards the edge cell at the old height, with a control point
                // half a unit up and a quarter unit back. t is halved, so when t reaches 1 only
                // the first half of this curve has been traced; the arrival block then puts the
                // player on newPosition and starts the drop.
                verticallyBound = false;
                var topFallPosition = fallPosition;
                topFallPosition.y = oldPosition.y;
                topPosition = topFallPosition - Vector3.right * pInput.HAxis * 0.25f + Vector3.up * 0.5f;
                transform.position = CubicBezierPoint(distanceCovered/2f, oldPosition, topPosition, topFallPosition, newPosition);
            }
            else
                transform.position = LinearBezierPoint(distanceCovered, oldPosition, newPosition);
            if (distanceCovered >= 1f)
            {
                // First leg done with a drop queued: the fall leg from here to fallPosition starts
                // with its own timer and length.
                if (fallPosition != Vector3.zero)
                {
                    startTime = Time.time;
                    transform.position = newPosition;
                    oldPosition = newPosition;
                    newPosition = fallPosition;
                    movementMagnitude = (newPosition - oldPosition).magnitude;
                    fallPosition = Vector3.zero;
                    // Falls use the shorter fall duration unless a Bridge or Jump player is still
                    // in an action.
                    if ((transformation.MorphMode != Transformation.MorphModes.Bridge
                    && transformation.MorphMode != Transformation.MorphModes.Jump)
                    || state == MorphState.Inactive)
                        currMoveDuration = moveDuration / fallSpeedMultiplier;
                    grounded = false;
                    // Bind becomes Binded, so Update keeps the landing height matched while
                    // falling onto a moving binder.
                    if (bindVertically == PlayerBind.Bind)
                    {
                        bindVertically = PlayerBind.Binded;
                    }
                    else if (bindVertically == PlayerBind.Unbind && verticalBinder != null)
                    {
                        // Leaving a ridden object: the fall restarts from the binder's current top
                        // (ChildHeight above a pushable object, otherwise one unit) and the leg
                        // length is recomputed from there. The player then switches to nextBinder
                        // if one was found, or drops the binding.
                        verticallyBound = false;
                        if (verticalBinder.CompareTag(Tags.PUSHABLE_OBJECT))
                        {
                            print("Weird bind height");
                            verticalBinderHeight = newPosition.y - verticalBinder.position.y;
                            oldPosition.y = verticalBinder.position.y + verticalBinder.GetComponent<PushableObject>().ChildHeight;
                        }
                        else
                            oldPosition.y = verticalBinder.position.y + 1f;
                        transform.position = oldPosition;
                        movementMagnitude = (newPosition - oldPosition).magnitude;
                        if (nextBinder != null)
                        {
                            verticalBinder = nextBinder;
                            nextBinder = null;
                            bindVertically = PlayerBind.Binded;
                        }
                        else
                        {
                            verticalBinder = null;
                            bindVertically = PlayerBind.Unbinded;
                        }
                    }
                }
                else
                {
                    // Final arrival. A bridge that was Activating now spans the gap. A push step
                    // ends in Inactive, with the idle pose only if the input has been released.
                    if (transformation.MorphMode == Transformation.MorphModes.Bridge
                    && state == MorphState.Activating)
                    {
                        state = MorphState.Active;
                        SFX.PlayAudio("Bridge");
                    }
                    else if (transformation.MorphMode == Transformation.MorphModes.Push
                    && state == MorphState.Activating)
                    {
                        currMoveDuration = moveDuration;
                        state = MorphState.Inactive;
                        if (pInput.HAxis == 0)
                            SetAnimationValue("Status", AnimationType.Idle);
                    }
                    else if (!grounded)
                    {
                        // Airborne arrivals. A bridge that was Deactivating (detached or climbing
                        // out) becomes Inactive and rides any binder. A jump ends in Inactive and
                        // resolves its binding, and other landings restore the normal duration.
                        // Grounded becomes true again and a pending unwind completes. An active
                        // bridge is still ungrounded from its bridging move, so its climb-out ends
                        // here.
                        if (transformation.MorphMode == Transformation.MorphModes.Bridge
                        && state == MorphState.Deactivating)
                        {
                            if (verticalBinder != null)
                            {
                                verticallyBound = true;
                            }
                            state = MorphState.Inactive;
                        }
                        else
                        {
                            if (transformation.MorphMode == Transformation.MorphModes.Jump
                            && (state == MorphState.Activating || state == MorphState.Deactivating))
                            {
                                state = MorphState.Inactive;
                                if (bindVertically == PlayerBind.Bind)
                                {
                                    bindVertically = PlayerBind.Binded;
                                }
                                else if (bindVertically == PlayerBind.Unbind)
                                {
                                    verticalBinder = null;
                                    bindVertically = PlayerBind.Unbinded;
                                }
                            }
                            else
                                currMoveDuration = moveDuration;
                        }
                        if (unwindAtArrival)
                        {
                            unwindAtArrival = false;
                            winded = false;
                            windOrder = 0;
                        }
                        grounded = true;
                    }
                    // Pending bindings are applied in order. Bind becomes Binded. Binded takes any
                    // queued nextBinder and turns riding on. Unbind drops the binder unless the
                    // player is still riding it, then takes nextBinder unless that object's name
                    // equals Tags.SURFACE. Every path leaves bindVertically at Unbinded.
                    if (bindVertically == PlayerBind.Bind)
                    {
                        bindVertically = PlayerBind.Binded;
                    }
                    if (bindVertically == PlayerBind.Binded)
                    {
                        if (nextBinder != null)
                        {
                            verticalBinder = nextBinder;
                            nextBinder = null;
                        }
                        verticallyBound = true;
                        bindVertically = PlayerBind.Unbinded;
                    }
                    if (bindVertically == PlayerBind.Unbind)
                    {
                        if (!verticallyBound)
                            verticalBinder = null;
                        if (nextBinder != null)
                        {
                            if (nextBinder.transform.name == Tags.SURFACE)
                            {
                                verticallyBound = false;
                                verticalBinder = null;
                                nextBinder = null;
                            }
                            else
                            {
                                verticalBinder = nextBinder;
                                nextBinder = null;
                                bindVertically = PlayerBind.Binded;
                            }
                        }
                        bindVertically = PlayerBind.Unbinded;
                    }
                    // Placing the player on the target and zeroing newPosition is what marks the
                    // move as finished for Update and for other players.
                    transform.position = newPosition;
                    newPosition = Vector3.zero;
                    moving = false;
                    if (windMove)
                    {
                        windMove = false;
                        currMoveDuration = moveDuration;
                    }
                    // Releases the destination marker and the player this one climbed onto.
                    if (proxyTarget != null)
                    {
                        Destroy(proxyTarget.gameObject);
                        proxyTarget = null;
                    }
                    if (climbTarget != null)
                    {
                        var p = climbTarget.GetComponent<PlayerMovement>();
                        p.GettingClimbed = false;
                        climbTarget = null;
                    }
                    // Returns to idle unless the player is an active bridge, or is still pushing
                    // with the input held and the push clip playing.
                    if (state != MorphState.Active
                    || transformation.MorphMode != Transformation.MorphModes.Bridge)
                    {
                        if (transformation.MorphMode != Transformation.MorphModes.Push
                        || pInput.HAxis == 0
                        || !IsPushing())
                            SetAnimationValue("Status", AnimationType.Idle);
                    }
                    // SetAnimationValue lets this call through for a dead player only when on the
                    // exit.
                    if (dead && AtLevelExit)
                    {
                        SetAnimationValue("Status", AnimationType.Idle);
                    }
                    // Exit and hazard check at the final cell. In scenes with an Altar object, not
                    // overlapping any Altar-layer collider clears AtLevelExit.
                    var colliders = Physics2D.OverlapBoxAll(transform.position, new Vector2(0.8f, 0.8f), 0f);
                    var hasExit = false;
                    foreach (var c in colliders)
                    {
                        if (c.transform.gameObject.layer == LayerMask.NameToLayer("Altar"))
                        {
                            AtLevelExit = true;
                            hasExit = true;
                        }
                        if (c.transform.CompareTag(Tags.ENEMY) || c.transform.CompareTag(Tags.TRAP))
                        {
                            Dead();
                            return ;
                        }
                    }
                    if (GameObject.Find("Altar") && !hasExit)
                    {
                        AtLevelExit = false;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Straight-line interpolation: t = 0 gives p0 and t = 1 gives p1.
    /// </summary>
    Vector3 LinearBezierPoint(float t, Vector3 p0, Vector3 p1)
    {
        return p0 + t*(p1-p0);
    }
    /// <summary>
    /// Quadratic Bezier: (1−t)²p0 + 2(1−t)t·p1 + t²p2. At t = 0.5 the weights are 0.25, 0.5 and
    /// 0.25. The curve starts at p0 and ends at p2 but does not pass through p1.
    /// </summary>
    Vector3 QuadraticBezierPoint(float t, Vector3 p0, Vector3 p1, Vector3 p2)
    {
        var a = 1f - t;
        var b = a * a;
        var c = t * t;
        var position = b * p0;
        position += 2f * a * t * p1;
        position += c * p2;
        return position;
    }
    /// <summary>
    /// Cubic Bezier: (1−t)³p0 + 3(1−t)²t·p1 + 3(1−t)t²·p2 + t³p3. At t = 0.5 the weights are 0.125,
    /// 0.375, 0.375 and 0.125. The curve runs from p0 to p3, and p1 and p2 only pull it.
    /// </summary>
    Vector3 CubicBezierPoint(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        var a = 1f - t;
        var b = t * t;
        var c = a * a;
        var d = c * a;
        var e = b * t;
        var position = d * p0;
        position += 3f * c * t * p1;
        position += 3f * a * b * p2;
        position += e * p3;
        return position;
    }

    /// <summary>
    /// Decides what this frame's horizontal input does (for a pushed player, lastDirection stands
    /// in for the input) and writes the path for MovePlayer if the player moves. It probes the
    /// cells around the player with 0.2-unit boxes and then handles these cases in order: climbing
    /// out of an active bridge, jumping up onto a block, pushing or passing on a push when blocked,
    /// or stepping forward. A forward step may climb onto a rider, make a long jump or a bridge
    /// over a gap, or drop down. It ends by spawning a proxy marker at the destination.
    /// </summary>
    void SetMovement()
    {
        // Wind overrides input for light players.
        if (!transformation.IsHeavy && currentWind)
            return ;
        if (pInput.HAxis != 0 && !moving)
        {
            if (body.localScale.x != pInput.HAxis)
                body.localScale = new Vector3(pInput.HAxis, body.localScale.y, body.localScale.z);
        }
        LayerMask mask = 1 << LayerMask.NameToLayer("Enemy");
        mask = mask | 1 << LayerMask.NameToLayer("Spike");
        // The Altar layer is also excluded here, so exit markers never block a step.
        mask = mask | 1 << LayerMask.NameToLayer("Altar");
        mask = ~mask;
        bool isFalling = false;
        // Divisors that turn an arc's summed segment length into the duration factor: 1.7 for most
        // arcs, 1.2 for a jump into the void.
        var heightImportance = 1.2f;
        var checkDistance = 1.7f;
        Vector2 boxSize = new Vector2(0.2f, 0.2f);
        var right = Physics2D.OverlapBox(transform.position + Vector3.right * pInput.HAxis * 0.75f, boxSize, 0f, mask);
        if (transformation.MorphMode == Transformation.MorphModes.Push)
        {
            // A pushed or releasing player has no input of its own, so it looks ahead along
            // lastDirection.
            if (state == MorphState.Checking || state == MorphState.Deactivating)
            {
                right = Physics2D.OverlapBox(transform.position + Vector3.right * lastDirection * 0.75f, boxSize, 0f, mask);
            }
        }
        // While the player overlaps a Pushable-layer collider, whatever is ahead is not treated as
        // a blocker.
        var current = Physics2D.OverlapBox(transform.position, boxSize, 0f, 1 << LayerMask.NameToLayer("Pushable"));
        if (current != null && right != null) {
            right = null;
        }
        // Further probes around the player's centre: rightD is 0.75 ahead and 0.3 up, rightU is a
        // thin box 0.4 up, rightE is one unit up (the head cell), and rightUU is one up and 0.75
        // ahead.
        var rightD = Physics2D.OverlapBox(transform.position + Vector3.up * 0.3f + Vector3.right * pInput.HAxis * 0.75f, boxSize, 0f, mask);
        var rightU = Physics2D.OverlapBox(transform.position + Vector3.up * 0.4f, new Vector2(0.1f, 0.05f) , 0f, mask);
        var rightE = Physics2D.OverlapBox(transform.position + Vector3.up, boxSize, 0f, mask);
        var rightUU = Physics2D.OverlapBox(transform.position + Vector3.up + Vector3.right * pInput.HAxis * 0.75f, boxSize, 0f, mask);
        if (right != null)
        {
            // A proxy ahead marks a cell another move is heading into, so the input is dropped. A
            // door does not block; it flags the exit. Any other collider blocks, and a morphing
            // player just drops the input.
            if (right.transform.CompareTag(Tags.PROXY))
            {
                return ;
            }
            else if (right.transform.CompareTag(Tags.DOOR))
            {
                right = null;
                AtLevelExit = true;
            }
            else if (morphing)
            {
                return;
            }
        }
        else if (!GameObject.Find("Altar"))
        {
            // With nothing ahead, in scenes without an Altar object, each input clears the exit
            // flag.
            AtLevelExit = false;
        }
        // An active bridge reacts only to input away from the gap it spans. Something on top of
        // it, or above the cell in the input direction, makes it keep facing the gap.
        if (transformation.MorphMode == Transformation.MorphModes.Bridge
        && state == MorphState.Active)
        {
            var rightUE = Physics2D.OverlapBox(transform.position + Vector3.up, boxSize, 0f, mask);
            var rightUUU = Physics2D.OverlapBox(transform.position + Vector3.up + Vector3.right * pInput.HAxis * 0.75f, boxSize, 0f, mask);
            if (rightUUU != null || rightUE != null)
            {
                body.localScale = new Vector3(lastDirection, body.localScale.y, body.localScale.z);
            }
            else if (transformation.MorphMode == Transformation.MorphModes.Bridge
            && state == MorphState.Active && lastDirection != pInput.HAxis)
            {
                // Climb out: hop one up and one across, onto the ledge on the input side, after
                // detaching a same-facing bridge directly ahead. The segment lengths 1 + 0.559 +
                // 0.901 = 2.46, divided by 1.7, give a factor of about 1.45.
                var rightP = Physics2D.OverlapBox(transform.position + Vector3.right * lastDirection * 0.75f, boxSize, 0f, mask);
                if (rightP != null && rightP.transform.CompareTag(Tags.PLAYER))
                {
                    var p = rightP.GetComponent<PlayerMovement>();
                    if (p.LastDirection == lastDirection)
                        p.DetachBridge();
                    PlayAnimation("BridgeEnd", transformation.MorphMode);
                    SFX.PlayAudio("Jump");
                    moving = true;
                    startTime = Time.time;
                    oldPosition = transform.position;
                    topPosition = transform.position + Vector3.up;
                    newPosition = transform.position + Vector3.up + Vector3.right * pInput.HAxis * 1f;
                    fallPosition = transform.position + Vector3.right * pInput.HAxis * 0.25f + Vector3.up * 1.5f;
                    movementMagnitude = (newPosition - fallPosition).magnitude;
                    movementMagnitude += (fallPosition - topPosition).magnitude;
                    movementMagnitude += (topPosition - oldPosition).magnitude;
                    movementMagnitude /= checkDistance;
                    state = MorphState.Deactivating;
                }
                else
                {
                    // The same climb-out when no bridge is directly ahead, without the jump sound.
                    PlayAnimation("BridgeEnd", transformation.MorphMode);
                    moving = true;
                    startTime = Time.time;
                    oldPosition = transform.position;
                    topPosition = transform.position + Vector3.up;
                    newPosition = transform.position + Vector3.up + Vector3.right * pInput.HAxis * 1f;
                    fallPosition = transform.position + Vector3.right * pInput.HAxis * 0.25f + Vector3.up * 1.5f;
                    movementMagnitude = (newPosition - fallPosition).magnitude;
                    movementMagnitude += (fallPosition - topPosition).magnitude;
                    movementMagnitude += (topPosition - oldPosition).magnitude;
                    movementMagnitude /= checkDistance;
                    state = MorphState.Deactivating;
                }
            }
        }
        else
        {
            // Jump shape and idle, with a block ahead at body or step height and clear space over
            // the head and over the block: jump up onto it.
            if (transformation.MorphMode == Transformation.MorphModes.Jump
                && state == MorphState.Inactive
            && (right != null || rightD != null)
            && (rightUU == null && rightE == null && rightU == null))
            {
                if (morphing)
                    return;
                // The jump is refused when the block belongs to a moving pushable object, when the
                // player ahead is moving, being climbed or behind this one in the wind, or when
                // the collider ahead is an enemy.
                var cur = right;
                if (cur != null)
                {
                    if (cur.transform.parent.CompareTag(Tags.PUSHABLE_OBJECT))
                    {
                        var p = cur.transform.parent.GetComponent<PushableObject>();
                        if (p.Moving)
                        {
                            SetAnimationValue("Status", AnimationType.Idle);
                            moving = false;
                            transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                            newPosition = Vector3.zero;
                            topPosition = Vector3.zero;
                            fallPosition = Vector3.zero;
                            state = MorphState.Inactive;
                            return ;
                        }
                    }
                    if (cur.transform.CompareTag(Tags.PLAYER))
                    {
                        var p = cur.transform.GetComponent<PlayerMovement>();
                        if (p.Moving || p.GettingClimbed)
                        {
                            SetAnimationValue("Status", AnimationType.Idle);
                            moving = false;
                            transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                            newPosition = Vector3.zero;
                            return ;
                        }
                    }
                    if (cur.transform.CompareTag(Tags.PLAYER))
                    {
                        var p = cur.transform.GetComponent<PlayerMovement>();
                        if (!p.AheadOnWind(windOrder))
                            return ;
                    }
                    if (cur.transform.CompareTag(Tags.ENEMY))
                    {
                        return ;
                    }
                }
                else if (rightD != null)
                    cur = rightD;
                moving = true;
                SFX.PlayAudio("Jump");
                startTime = Time.time;
                oldPosition = transform.position;
                topPosition = transform.position + Vector3.up;
                newPosition = transform.position + Vector3.up + Vector3.right * pInput.HAxis * 1f;
                // Lands one unit above the block's parent, or one unit above a player's own
                // position.
                newPosition.y = cur.transform.parent.position.y + 1f;
                if (cur.transform.CompareTag(Tags.PLAYER))
                    newPosition.y = cur.transform.position.y + 1f;
                // Here fallPosition is only the arc's second control point. MovePlayer zeroes it
                // when the Jump Activating curve ends.
                fallPosition = transform.position + Vector3.right * pInput.HAxis * 0.25f + Vector3.up * 1.5f;
                state = MorphState.Activating;
                SetAnimationValue("Status", AnimationType.Jump);
                StartCoroutine(SetCanJump(true, false));
                grounded = false;
                // A winded player that jumps has its wind state cleared when it lands.
                if (winded)
                {
                    unwindAtArrival = true;
                }
                if (verticalBinder != null)
                {
                    verticallyBound = false;
                }
                // Records what the jump lands on. A surface becomes the binder, or nextBinder when
                // the player is already riding something. A player, pushable surface or weight
                // surface is handled the same way, with a player flagged as being climbed and a
                // pushable object's ChildHeight used as the landing height.
                if (cur != null)
                {
                    if (cur.transform.CompareTag(Tags.SURFACE))
                    {
                        if (verticalBinder != null)
                        {
                            bindVertically = PlayerBind.Binded;
                            nextBinder = cur.transform.parent;
                            newPosition.y = nextBinder.position.y + 1f;
                        }
                        else
                        {
                            bindVertically = PlayerBind.Bind;
                            verticalBinder = cur.transform.parent;
                            newPosition.y = verticalBinder.position.y + 1f;
                        }
                    }
                    if (cur.transform.CompareTag(Tags.WEIGHT_SURFACE)
                    || cur.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                    || cur.transform.CompareTag(Tags.PLAYER))
                    {
                        if (verticalBinder == null)
                        {
                            bindVertically = PlayerBind.Binded;
                            if (cur.transform.CompareTag(Tags.PLAYER))
                            {
                                var p = cur.transform.GetComponent<PlayerMovement>();
                                p.GettingClimbed = true;
                                climbTarget = p.transform;
                                verticalBinder = cur.transform;
                                newPosition.y = verticalBinder.position.y + 1f;
                            }
                            else if (cur.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                            {
                                verticalBinder = cur.transform.parent;
                                verticalBinderHeight = oldPosition.y + 1f - verticalBinder.position.y;
                                newPosition.y = cur.transform.parent.position.y + verticalBinder.GetComponent<PushableObject>().ChildHeight;
                            }
                            else
                            {
                                verticalBinder = cur.transform.parent;
                                newPosition.y = verticalBinder.position.y + 1f;
                            }
                        }
                        else
                        {
                            bindVertically = PlayerBind.Binded;
                            if (cur.transform.CompareTag(Tags.PLAYER))
                            {
                                var p = cur.transform.GetComponent<PlayerMovement>();
                                p.GettingClimbed = true;
                                climbTarget = p.transform;
                                nextBinder = cur.transform;
                                newPosition.y = nextBinder.position.y + 1f;
                            }
                            else if (cur.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                            {
                                nextBinder = cur.transform.parent;
                                verticalBinderHeight = oldPosition.y + 1f - nextBinder.position.y;
                                newPosition.y = cur.transform.parent.position.y + nextBinder.GetComponent<PushableObject>().ChildHeight;
                            }
                            else
                            {
                                nextBinder = cur.transform.parent;
                                newPosition.y = nextBinder.position.y + 1f;
                            }
                        }
                    }
                }
                movementMagnitude = (newPosition - fallPosition).magnitude;
                movementMagnitude += (fallPosition - topPosition).magnitude;
                movementMagnitude += (topPosition - oldPosition).magnitude;
                movementMagnitude /= checkDistance;
                movementMagnitude = 1.45f;
            }
            else
            {
                if (right != null)
                {
                    // Blocked ahead: a trap kills at once.
                    if (right.transform.CompareTag(Tags.TRAP))
                    {
                        Dead();
                        return ;
                    }
                    bool noChange = false;
                    // A player standing on this one, other than as a bridge, pins it in place. A
                    // pushable object above that is not dead crushes it.
                    if (rightE != null)
                    {
                        if (rightE.transform.CompareTag(Tags.PLAYER))
                        {
                            var p = rightE.GetComponent<PlayerMovement>();
                            if (p.state != MorphState.Active
                            || p.transformation.MorphMode != Transformation.MorphModes.Bridge)
                            {
                                SetAnimationValue("Status", AnimationType.Idle);
                                noChange = true;
                                return ;
                            }
                        }
                        if (rightE.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                        {
                            var p = rightE.transform.parent.GetComponent<PushableObject>();
                            if (!p.IsDead)
                            {
                                SetAnimationValue("Status", AnimationType.Idle);
                                noChange = true;
                                Dead();
                                return ;
                            }
                        }
                    }
                    // Starting a push: record the input direction, become Activating and hand the
                    // push to a resting player or pushable object ahead.
                    if (transformation.MorphMode == Transformation.MorphModes.Push && state == MorphState.Inactive)
                    {
                        if (right.transform.CompareTag(Tags.PLAYER))
                        {
                            var p = right.transform.GetComponent<PlayerMovement>();
                            if (!p.Moving)
                            {
                                SetAnimationValue("Status", AnimationType.Push);
                                lastDirection = (int)pInput.HAxis;
                                state = MorphState.Activating;
                                p.GetPushed(this);
                            }
                        }
                        else if (right.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                        {
                            var p = right.transform.parent.GetComponent<PushableObject>();
                            if (!p.Moving)
                            {
                                SetAnimationValue("Status", AnimationType.Push);
                                lastDirection = (int)pInput.HAxis;
                                state = MorphState.Activating;
                                p.GetPushed(this);
                            }
                        }
                    }
                    else if (transformation.MorphMode == Transformation.MorphModes.Push && state == MorphState.Checking)
                    {
                        // Being pushed with something ahead: face the push direction and pass the
                        // push along the row.
                        if (right.transform.CompareTag(Tags.PLAYER))
                        {
                            SetAnimationValue("Status", AnimationType.Push);
                            if (lastDirection != 0) {
                                if (body.localScale.x != lastDirection)
                                    body.localScale = new Vector3(lastDirection, body.localScale.y, body.localScale.z);
                            }
                            right.transform.GetComponent<PlayerMovement>().GetPushed(this);
                        }
                        else if (right.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                        {
                            SetAnimationValue("Status", AnimationType.Push);
                            if (lastDirection != 0) {
                                if (body.localScale.x != lastDirection)
                                    body.localScale = new Vector3(lastDirection, body.localScale.y, body.localScale.z);
                            }
                            right.transform.parent.GetComponent<PushableObject>().GetPushed(this);
                        }
                    }
                    else if (transformation.MorphMode == Transformation.MorphModes.Push && state == MorphState.Activating
                    && pInput.HAxis == 0)
                    {
                        // The pusher let go mid-push: stop, and remember a player ahead so that
                        // Update can deactivate it later.
                        state = MorphState.Inactive;
                        SetAnimationValue("Status", AnimationType.Idle);
                        if (right.transform.CompareTag(Tags.PLAYER) && tempPlayer == null)
                            tempPlayer = right.transform;
                    }
                    else if (transformation.MorphMode == Transformation.MorphModes.Push)
                    {
                        // Releasing: stop, and pass the release to a player ahead.
                        if (state == MorphState.Deactivating || noChange)
                        {
                            state = MorphState.Inactive;
                            SetAnimationValue("Status", AnimationType.Idle);
                            if (right.transform.CompareTag(Tags.PLAYER))
                            {
                                right.transform.GetComponent<PlayerMovement>().Deactivate();
                            }
                        }
                    }
                    // While blocked and riding, standing on a surface rebinds to that surface's
                    // parent and cancels any queued switch.
                    var rightDD = Physics2D.OverlapBox(transform.position - Vector3.up * 0.75f, boxSize, 0f, mask);
                    if (rightDD != null && rightDD.transform.CompareTag(Tags.SURFACE) && verticalBinder != null)
                    {
                        verticalBinder = rightDD.transform.parent;
                        nextBinder = null;
                        bindVertically = PlayerBind.Unbinded;
                    }
                }
                else
                {
                    if (transformation.MorphMode == Transformation.MorphModes.Push)
                    {
                        // Nothing ahead while being pushed or releasing: this player ends the row,
                        // so its phase returns to Inactive. SpawnProxy acts only if a move target
                        // is pending.
                        if (state == MorphState.Checking || state == MorphState.Deactivating)
                        {
                            state = MorphState.Inactive;
                            SetAnimationValue("Status", AnimationType.Idle);
                            SpawnProxy(isFalling);
                            return ;
                        }
                    }
                    // Light winded players cannot walk.
                    if (!transformation.IsHeavy && winded)
                        return ;
                    SetAnimationValue("Status", AnimationType.Walk);
                    bool noChange = false;
                    // The head check is the same as in the blocked case, and a proxy above also
                    // cancels the step.
                    if (rightE != null)
                    {
                        if (rightE.transform.CompareTag(Tags.PROXY))
                        {
                            SetAnimationValue("Status", AnimationType.Idle);
                            moving = false;
                            transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                            newPosition = Vector3.zero;
                            return ;
                        }
                        if (rightE.transform.CompareTag(Tags.PLAYER))
                        {
                            var p = rightE.GetComponent<PlayerMovement>();
                            if (p.state != MorphState.Active
                            || p.transformation.MorphMode != Transformation.MorphModes.Bridge)
                            {
                                SetAnimationValue("Status", AnimationType.Idle);
                                noChange = true;
                                return ;
                            }
                        }
                        if (rightE.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                        {
                            var p = rightE.transform.parent.GetComponent<PushableObject>();
                            if (!p.IsDead)
                            {
                                SetAnimationValue("Status", AnimationType.Idle);
                                noChange = true;
                                Dead();
                                return ;
                            }
                        }
                    }
                    if (rightU != null || !noChange)
                    {
                        // Starts a one-unit step at the current height. The code below adjusts its
                        // height, adds a drop, or replaces it with a jump or bridge.
                        moving = true;
                        startTime = Time.time;
                        oldPosition = transform.position;
                        newPosition = transform.position + Vector3.right * pInput.HAxis * 1f;
                        movementMagnitude = (newPosition - oldPosition).magnitude;
                    }
                    // Looks at the ground under the target cell, one ahead and 0.75 down.
                    var rightDD = Physics2D.OverlapBox(transform.position - Vector3.up * 0.75f + Vector3.right * pInput.HAxis, boxSize, 0f, mask);
                    if (rightDD != null)
                    {
                        if (rightDD.transform.CompareTag(Tags.PROXY))
                        {
                            SetAnimationValue("Status", AnimationType.Idle);
                            moving = false;
                            transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                            newPosition = Vector3.zero;
                            return ;
                        }
                        else if (rightDD.transform.CompareTag(Tags.SURFACE))
                        {
                            // Stepping onto a surface: land one unit above its parent and queue
                            // the binder change.
                            newPosition.y = rightDD.transform.parent.position.y + 1f;
                            if (verticalBinder != null)
                            {
                                verticalBinder = null;
                                bindVertically = PlayerBind.Unbind;
                                nextBinder = rightDD.transform.parent;
                            }
                            else
                            {
                                bindVertically = PlayerBind.Bind;
                                verticalBinder = rightDD.transform.parent;
                            }
                        }
                        else if (rightDD.transform.CompareTag(Tags.WEIGHT_SURFACE)
                        || rightDD.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                        || rightDD.transform.CompareTag(Tags.PLAYER))
                        {
                            // Refuses to step onto a pushable object that is moving, or onto a
                            // player that is moving or being climbed.
                            if (rightDD.transform.parent.CompareTag(Tags.PUSHABLE_OBJECT))
                            {
                                var p = rightDD.transform.parent.GetComponent<PushableObject>();
                                if (p.Moving)
                                {
                                    SetAnimationValue("Status", AnimationType.Idle);
                                    moving = false;
                                    transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                    newPosition = Vector3.zero;
                                    return ;
                                }
                            }
                            if (rightDD.transform.CompareTag(Tags.PLAYER))
                            {
                                var p = rightDD.transform.GetComponent<PlayerMovement>();
                                if (p.Moving || p.GettingClimbed)
                                {
                                    SetAnimationValue("Status", AnimationType.Idle);
                                    moving = false;
                                    transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                    newPosition = Vector3.zero;
                                    return ;
                                }
                            }
                            // Stepping onto a rider binds to it. A pushable object records the
                            // current height offset. If that object is about to fall, a drop to
                            // NextHeight + 1 is added after the step, unless it equals the step
                            // target.
                            if (verticalBinder == null)
                            {
                                bindVertically = PlayerBind.Bind;
                                if (rightDD.transform.CompareTag(Tags.PLAYER))
                                {
                                    var p = rightDD.transform.GetComponent<PlayerMovement>();
                                    p.GettingClimbed = true;
                                    climbTarget = p.transform;
                                    verticalBinder = rightDD.transform;
                                }
                                else
                                {
                                    verticalBinder = rightDD.transform.parent;
                                    if (verticalBinder.CompareTag(Tags.PUSHABLE_OBJECT))
                                    {
                                        verticalBinderHeight = transform.position.y - verticalBinder.position.y;
                                        if (verticalBinder.GetComponent<PushableObject>().GoingToFall)
                                        {
                                            fallPosition = transform.position + Vector3.right * pInput.HAxis * 1f;
                                            fallPosition.y = verticalBinder.GetComponent<PushableObject>().NextHeight + 1f;
                                            if (fallPosition == newPosition)
                                                fallPosition = Vector3.zero;
                                        }
                                    }
                                }
                            }
                            else if (rightDD.transform != verticalBinder && rightDD.transform.parent != verticalBinder)
                            {
                                // Moving from one ridden object to a different one queues the new
                                // one as nextBinder.
                                bindVertically = PlayerBind.Unbind;
                                if (rightDD.transform.CompareTag(Tags.PLAYER))
                                {
                                    var p = rightDD.transform.GetComponent<PlayerMovement>();
                                    p.GettingClimbed = true;
                                    climbTarget = p.transform;
                                    nextBinder = rightDD.transform;
                                }
                                else
                                {
                                    nextBinder = rightDD.transform.parent;
                                    verticalBinderHeight = transform.position.y - nextBinder.position.y;
                                    if (nextBinder.CompareTag(Tags.PUSHABLE_OBJECT)
                                    && nextBinder.GetComponent<PushableObject>().GoingToFall)
                                    {
                                        fallPosition = transform.position + Vector3.right * pInput.HAxis * 1f;
                                        fallPosition.y = nextBinder.GetComponent<PushableObject>().NextHeight + 1f;
                                        if (fallPosition == newPosition)
                                            fallPosition = Vector3.zero;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No ground under the target cell. hSky (a wide box one up and one ahead),
                        // hFar (two ahead), hFarSky (two ahead, 0.4 up) and ground (under the
                        // player) decide whether a long jump or a bridge is possible.
                        var hSky = Physics2D.OverlapBox(transform.position + Vector3.up + Vector3.right * pInput.HAxis, new Vector2(1.5f, 0.2f), 0f, mask);
                        var hFar = Physics2D.OverlapBox(transform.position + Vector3.right * pInput.HAxis * 2f, boxSize, 0f, mask);
                        var hFarSky = Physics2D.OverlapBox(transform.position + Vector3.up * 0.4f + Vector3.right * pInput.HAxis * 2f, boxSize, 0f, mask);
                        var ground = Physics2D.OverlapBox(transform.position - Vector3.up * 0.75f, boxSize, 0f, mask);
                        var bridgeSurfaceChecker = true;
                        // Standing on a player counts as solid ground for bridging only when that
                        // player is an active bridge.
                        if (ground != null && ground.transform.CompareTag(Tags.PLAYER))
                        {
                            var p = ground.GetComponent<PlayerMovement>();
                            if (p.state != MorphState.Active
                            || p.transformation.MorphMode != Transformation.MorphModes.Bridge)
                            {
                                bridgeSurfaceChecker = false;
                            }
                        }
                        // Jump shape with clear air: jump two cells across the gap, aiming where a
                        // ray cast down from two ahead hits.
                        if (transformation.MorphMode == Transformation.MorphModes.Jump && state == MorphState.Inactive
                        && hSky == null && hFar == null && rightE == null && rightU == null && hFarSky == null)
                        {
                            if (morphing)
                                return;
                            var hitA = Physics2D.Raycast(transform.position + Vector3.right * pInput.HAxis * 2f, -Vector3.up, 100f, mask);
                            if (hitA.transform != null)
                            {
                                if (hitA.transform.CompareTag(Tags.PROXY))
                                {
                                    SetAnimationValue("Status", AnimationType.Idle);
                                    moving = false;
                                    transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                    newPosition = Vector3.zero;
                                    return ;
                                }
                                if (hitA.transform.parent.CompareTag(Tags.PUSHABLE_OBJECT))
                                {
                                    var p = hitA.transform.parent.GetComponent<PushableObject>();
                                    if (p.Moving)
                                    {
                                        SetAnimationValue("Status", AnimationType.Idle);
                                        moving = false;
                                        transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                        newPosition = Vector3.zero;
                                        return ;
                                    }
                                }
                                if (hitA.transform.CompareTag(Tags.PLAYER))
                                {
                                    var p = hitA.transform.GetComponent<PlayerMovement>();
                                    if (p.Moving || p.GettingClimbed)
                                    {
                                        SetAnimationValue("Status", AnimationType.Idle);
                                        moving = false;
                                        transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                        newPosition = Vector3.zero;
                                        return ;
                                    }
                                }
                                var surfaceHeight = hitA.transform.parent.position.y;
                                if (hitA.transform.CompareTag(Tags.PLAYER))
                                    surfaceHeight = hitA.transform.position.y;
                                // Level landing: the block two ahead is at the same rounded height
                                // as the support under the player, for example player y 3.0 and
                                // block origin 2.0. A quadratic arc with its control point one
                                // ahead and 1.5 up has two legs of about 1.80 each, which gives a
                                // factor of about 2.12.
                                if (Mathf.Round(surfaceHeight) == Mathf.Round(transform.position.y - 1f))
                                {
                                    newPosition = transform.position + Vector3.right * pInput.HAxis * 2f;
                                    newPosition.y = hitA.transform.parent.position.y + 1f;
                                    if (hitA.transform.CompareTag(Tags.PLAYER))
                                        newPosition.y = hitA.transform.position.y + 1f;
                                    fallPosition = transform.position + Vector3.right * pInput.HAxis * 1f + Vector3.up * 1.5f;
                                    state = MorphState.Deactivating;
                                    SFX.PlayAudio("Jump");
                                    SetAnimationValue("Status", AnimationType.Jump);
                                    StartCoroutine(SetCanJump(true, false));
                                    lastDirection = (int)pInput.HAxis;
                                    grounded = false;
                                    if (verticalBinder != null)
                                    {
                                        verticallyBound = false;
                                        if (hitA.transform.CompareTag(Tags.SURFACE))
                                        {
                                            bindVertically = PlayerBind.Binded;
                                            nextBinder = hitA.transform.parent;
                                        }
                                    }
                                    else
                                        if (hitA.transform.CompareTag(Tags.SURFACE))
                                        {
                                            bindVertically = PlayerBind.Bind;
                                            verticalBinder = hitA.transform.parent;
                                        }
                                    if (hitA.transform.CompareTag(Tags.WEIGHT_SURFACE)
                                    || hitA.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                                    || hitA.transform.CompareTag(Tags.PLAYER))
                                    {
                                        if (verticalBinder == null)
                                        {
                                            bindVertically = PlayerBind.Binded;
                                            if (hitA.transform.CompareTag(Tags.PLAYER))
                                            {
                                                var p = hitA.transform.GetComponent<PlayerMovement>();
                                                p.GettingClimbed = true;
                                                climbTarget = p.transform;
                                                verticalBinder = hitA.transform;
                                                newPosition.y = verticalBinder.position.y + 1f;
                                            }
                                            else if (hitA.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                            {
                                                verticalBinder = hitA.transform.parent;
                                                newPosition.y = hitA.point.y + 0.5f;
                                                verticalBinderHeight = hitA.point.y + 0.5f - verticalBinder.position.y;
                                            }
                                            else
                                            {
                                                verticalBinder = hitA.transform.parent;
                                                newPosition.y = verticalBinder.position.y + 1f;
                                            }
                                        }
                                        else
                                        {
                                            bindVertically = PlayerBind.Binded;
                                            if (hitA.transform.CompareTag(Tags.PLAYER))
                                            {
                                                var p = hitA.transform.GetComponent<PlayerMovement>();
                                                p.GettingClimbed = true;
                                                climbTarget = p.transform;
                                                nextBinder = hitA.transform;
                                                newPosition.y = nextBinder.position.y + 1f;
                                            }
                                            else if (hitA.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                            {
                                                nextBinder = hitA.transform.parent;
                                                verticalBinderHeight = hitA.point.y + 0.5f - nextBinder.position.y;
                                                newPosition.y = hitA.point.y + 0.5f;
                                            }
                                            else
                                            {
                                                nextBinder = hitA.transform.parent;
                                                newPosition.y = nextBinder.position.y + 1f;
                                            }
                                        }
                                    }
                                    movementMagnitude = (newPosition - fallPosition).magnitude;
                                    movementMagnitude += (fallPosition - oldPosition).magnitude;
                                    movementMagnitude /= checkDistance;
                                }
                                else
                                {
                                    // Lower landing: a cubic arc over a point one ahead and 1.5
                                    // up, then down at two ahead to the landing height.
                                    SFX.PlayAudio("Jump");
                                    newPosition = transform.position + Vector3.right * pInput.HAxis * 2f;
                                    newPosition.y = hitA.point.y + 0.5f;
                                    fallPosition = transform.position + Vector3.right * pInput.HAxis * 2f;
                                    topPosition = transform.position + Vector3.right * pInput.HAxis + Vector3.up * 1.5f;
                                    state = MorphState.Activating;
                                    SetAnimationValue("Status", AnimationType.Jump);
                                    StartCoroutine(SetCanJump(true, false));
                                    lastDirection = (int)pInput.HAxis;
                                    grounded = false;
                                    if (verticalBinder != null)
                                    {
                                        verticallyBound = false;
                                        if (hitA.transform.CompareTag(Tags.SURFACE))
                                        {
                                            bindVertically = PlayerBind.Binded;
                                            nextBinder = hitA.transform.parent;
                                            newPosition.y = nextBinder.position.y + 1f;
                                        }
                                    }
                                    else
                                        if (hitA.transform.CompareTag(Tags.SURFACE))
                                        {
                                            bindVertically = PlayerBind.Bind;
                                            verticalBinder = hitA.transform.parent;
                                            newPosition.y = verticalBinder.position.y + 1f;
                                        }
                                    if (hitA.transform.CompareTag(Tags.WEIGHT_SURFACE)
                                    || hitA.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                                    || hitA.transform.CompareTag(Tags.PLAYER))
                                    {
                                        if (verticalBinder == null)
                                        {
                                            bindVertically = PlayerBind.Binded;
                                            if (hitA.transform.CompareTag(Tags.PLAYER))
                                            {
                                                var p = hitA.transform.GetComponent<PlayerMovement>();
                                                p.GettingClimbed = true;
                                                climbTarget = p.transform;
                                                verticalBinder = hitA.transform;
                                                newPosition.y = verticalBinder.position.y + 1f;
                                            }
                                            else if (hitA.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                            {
                                                verticalBinder = hitA.transform.parent;
                                                verticalBinderHeight = hitA.point.y + 0.5f - verticalBinder.position.y;
                                                newPosition.y = hitA.point.y + 0.5f;
                                            }
                                            else
                                            {
                                                verticalBinder = hitA.transform.parent;
                                                newPosition.y = verticalBinder.position.y + 1f;
                                            }
                                        }
                                        else
                                        {
                                            bindVertically = PlayerBind.Binded;
                                            if (hitA.transform.CompareTag(Tags.PLAYER))
                                            {
                                                var p = hitA.transform.GetComponent<PlayerMovement>();
                                                p.GettingClimbed = true;
                                                climbTarget = p.transform;
                                                nextBinder = hitA.transform;
                                                newPosition.y = nextBinder.position.y + 1f;
                                            }
                                            else if (hitA.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                            {
                                                nextBinder = hitA.transform.parent;
                                                verticalBinderHeight = hitA.point.y + 0.5f - nextBinder.position.y;
                                                newPosition.y = hitA.point.y + 0.5f;
                                            }
                                            else
                                            {
                                                nextBinder = hitA.transform.parent;
                                                newPosition.y = nextBinder.position.y + 1f;
                                            }
                                        }
                                    }
                                    movementMagnitude = (newPosition - fallPosition).magnitude;
                                    movementMagnitude += (fallPosition - topPosition).magnitude;
                                    movementMagnitude += (topPosition - oldPosition).magnitude;
                                    movementMagnitude /= checkDistance;
                                }
                            }
                            else
                            {
                                // No ground two ahead: jump into the void towards y = −3 at half
                                // the normal duration. Update's y < −2 check ends it.
                                newPosition = transform.position + Vector3.right * pInput.HAxis * 2f;
                                newPosition.y = -3f;
                                SFX.PlayAudio("Jump");
                                fallPosition = transform.position + Vector3.right * pInput.HAxis * 2f;
                                topPosition = transform.position + Vector3.right * pInput.HAxis + Vector3.up * 1.5f;
                                movementMagnitude = (newPosition - fallPosition).magnitude;
                                movementMagnitude += (fallPosition - topPosition).magnitude;
                                movementMagnitude += (topPosition - oldPosition).magnitude;
                                movementMagnitude /= heightImportance;
                                state = MorphState.Activating;
                                SetAnimationValue("Status", AnimationType.Jump);
                                StartCoroutine(SetCanJump(true, false));
                                lastDirection = (int)pInput.HAxis;
                                currMoveDuration = moveDuration / 2f;
                                grounded = false;
                                if (verticalBinder != null)
                                {
                                    bindVertically = PlayerBind.Unbind;
                                }
                            }
                        }
                        else
                        {
                            // Not jumping: cast down from under the target cell. Among the hits,
                            // the first proxy, moving or dead pushable, or moving, dead or climbed
                            // player cancels the step. Otherwise the first usable hit is the
                            // landing.
                            var hitA = Physics2D.RaycastAll(transform.position - Vector3.up + Vector3.right * pInput.HAxis, -Vector3.up, 100f, mask);
                            var hit = new RaycastHit2D();
                            foreach (var hitC in hitA)
                            {
                                if (hitC.transform.CompareTag(Tags.PROXY))
                                {
                                    SetAnimationValue("Status", AnimationType.Idle);
                                    moving = false;
                                    transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                    newPosition = Vector3.zero;
                                    return ;
                                }
                                else if (hitC.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                {
                                    var p = hitC.transform.parent.GetComponent<PushableObject>();
                                    if (p.Moving || p.IsDead)
                                    {
                                        SetAnimationValue("Status", AnimationType.Idle);
                                        moving = false;
                                        transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                        newPosition = Vector3.zero;
                                        return ;
                                    }
                                    else if (!p.IsDead)
                                    {
                                        hit = hitC;
                                        break ;
                                    }
                                }
                                else if (hitC.transform.CompareTag(Tags.PLAYER))
                                {
                                    var p = hitC.transform.GetComponent<PlayerMovement>();
                                    if (p.Moving || p.IsDead || p.GettingClimbed)
                                    {
                                        SetAnimationValue("Status", AnimationType.Idle);
                                        moving = false;
                                        transform.position = new Vector3(transform.position.x, transform.position.y, 0);
                                        newPosition = Vector3.zero;
                                        return ;
                                    }
                                    else if (!p.IsDead)
                                    {
                                        hit = hitC;
                                        break ;
                                    }
                                }
                                else if (hitC.transform != null)
                                {
                                    if (!hitC.transform.CompareTag(Tags.PLAYER) || hitC.transform.name != transform.name)
                                    {
                                        hit = hitC;
                                        break ;
                                    }
                                }
                            }
                            if (hit.transform != null)
                            {
                                fallPosition = transform.position + Vector3.right * pInput.HAxis * 1f;
                                // Bridge shape, idle, on solid ground, with the landing block's
                                // origin more than two units below the player: span the gap
                                // instead of dropping. For example, a player at y 5 and a block
                                // origin at 2 give 5 − 2 − 1 = 2 > 1. A player hit counts only if
                                // it is at least 2 below.
                                if (transform.position.y - hit.transform.parent.position.y - 1f > 1f
                                && transformation.MorphMode == Transformation.MorphModes.Bridge && state == MorphState.Inactive
                                && ground != null && bridgeSurfaceChecker
                                && ground.transform.name != "WeightSurface"
                                && ground.transform.name != "PushableSurface")
                                {
                                    if (!hit.transform.CompareTag(Tags.PLAYER)
                                    || !(transform.position.y - hit.transform.position.y < 2f))
                                    {
                                        body.localScale = new Vector3(pInput.HAxis, body.localScale.y, body.localScale.z);
                                        SetAnimationValue("Status", AnimationType.Bridge);
                                        if (verticallyBound)
                                        {
                                            verticallyBound = false;
                                        }
                                        // The bridge dips one ahead and one down. The segment
                                        // lengths 1 + 0.559 + 0.901 = 2.46 give a factor of about
                                        // 1.45.
                                        fallPosition = newPosition;
                                        newPosition = transform.position + Vector3.right * pInput.HAxis * 1f - Vector3.up;
                                        topPosition = transform.position + Vector3.right * pInput.HAxis * 0.75f + Vector3.up * 0.5f;
                                        movementMagnitude = (newPosition - fallPosition).magnitude;
                                        movementMagnitude += (fallPosition - topPosition).magnitude;
                                        movementMagnitude += (topPosition - oldPosition).magnitude;
                                        movementMagnitude /= checkDistance;
                                        state = MorphState.Activating;
                                        lastDirection = (int)pInput.HAxis;
                                        grounded = false;
                                        return ;
                                    }
                                }
                                if (hit.transform.CompareTag(Tags.SURFACE))
                                {
                                    // Drop onto a surface block: land one unit above its parent
                                    // and bind to it, or queue it if already riding.
                                    fallPosition.y = hit.transform.parent.position.y + 1f;
                                    isFalling = true;
                                    SFX.PlayAudio("JumpDown");
                                    if (verticalBinder != null)
                                    {
                                        verticalBinder = null;
                                        bindVertically = PlayerBind.Binded;
                                        nextBinder = hit.transform.parent;
                                    }
                                    else
                                    {
                                        bindVertically = PlayerBind.Bind;
                                        verticalBinder = hit.transform.parent;
                                    }
                                }
                                else
                                {
                                    if (hit.transform.CompareTag(Tags.TRAP))
                                    {
                                        Dead();
                                        return ;
                                    }
                                    SFX.PlayAudio("JumpDown");
                                    fallPosition.y = hit.point.y + 0.5f;
                                    // Drop onto a rider: bind to it as in the step case, with a
                                    // player flagged as being climbed and a pushable object's
                                    // exact offset recorded.
                                    if (hit.transform.CompareTag(Tags.WEIGHT_SURFACE)
                                    || hit.transform.CompareTag(Tags.PUSHABLE_SURFACE)
                                    || hit.transform.CompareTag(Tags.PLAYER))
                                    {
                                        if (verticalBinder == null)
                                        {
                                            bindVertically = PlayerBind.Bind;
                                            if (hit.transform.CompareTag(Tags.PLAYER))
                                            {
                                                var p = hit.transform.GetComponent<PlayerMovement>();
                                                p.GettingClimbed = true;
                                                climbTarget = p.transform;
                                                verticalBinder = hit.transform;
                                                fallPosition.y = verticalBinder.position.y + 1f;
                                                isFalling = true;
                                            }
                                            else if (hit.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                            {
                                                verticalBinder = hit.transform.parent;
                                                verticalBinderHeight = hit.point.y + 0.5f - verticalBinder.position.y;
                                                newPosition = fallPosition;
                                                newPosition.y = hit.point.y + 0.5f;
                                                fallPosition.y = oldPosition.y;
                                                isFalling = true;
                                            }
                                            else
                                            {
                                                verticalBinder = hit.transform.parent;
                                                fallPosition.y = verticalBinder.position.y + 1f;
                                                isFalling = true;
                                            }
                                        }
                                        else
                                        {
                                            bindVertically = PlayerBind.Unbind;
                                            if (hit.transform.CompareTag(Tags.PLAYER))
                                            {
                                                var p = hit.transform.GetComponent<PlayerMovement>();
                                                p.GettingClimbed = true;
                                                climbTarget = p.transform;
                                                nextBinder = hit.transform;
                                                fallPosition.y = nextBinder.position.y + 1f;
                                                isFalling = true;
                                            }
                                            else if (hit.transform.CompareTag(Tags.PUSHABLE_SURFACE))
                                            {
                                                nextBinder = hit.transform.parent;
                                                verticalBinderHeight = hit.point.y + 0.5f - nextBinder.position.y;
                                                fallPosition.y = hit.point.y + 0.5f;
                                                isFalling = true;
                                            }
                                            else
                                            {
                                                nextBinder = hit.transform.parent;
                                                fallPosition.y = nextBinder.position.y + 1f;
                                                isFalling = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Bottomless gap: bridge it when in Bridge shape on solid ground,
                                // otherwise fall to y = −3.
                                if (transformation.MorphMode == Transformation.MorphModes.Bridge
                                && state == MorphState.Inactive && ground != null && bridgeSurfaceChecker
                                && ground.transform.name != "WeightSurface"
                                && ground.transform.name != "PushableSurface")
                                {
                                    body.localScale = new Vector3(pInput.HAxis, body.localScale.y, body.localScale.z);
                                    SetAnimationValue("Status", AnimationType.Bridge);
                                    if (verticallyBound)
                                    {
                                        verticallyBound = false;
                                    }
                                    fallPosition = newPosition;
                                    isFalling = true;
                                    newPosition = transform.position + Vector3.right * pInput.HAxis * 1f - Vector3.up;
                                    topPosition = transform.position + Vector3.right * pInput.HAxis * 0.75f + Vector3.up * 0.5f;
                                    movementMagnitude = (newPosition - fallPosition).magnitude;
                                    movementMagnitude += (fallPosition - topPosition).magnitude;
                                    movementMagnitude += (topPosition - oldPosition).magnitude;
                                    movementMagnitude /= checkDistance;
                                    state = MorphState.Activating;
                                    lastDirection = (int)pInput.HAxis;
                                    grounded = false;
                                    return ;
                                }
                                else
                                {
                                    SFX.PlayAudio("JumpDown");
                                    fallPosition = transform.position + Vector3.right * pInput.HAxis * 1f;
                                    fallPosition.y = -3f;
                                    isFalling = true;
                                    if (verticalBinder != null)
                                    {
                                        bindVertically = PlayerBind.Unbind;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        // Marks the destination of any move set up above.
        SpawnProxy(isFalling);
    }

    /// <summary>
    /// Instantiates the Proxy prefab from Resources at the move's target, or at the landing point
    /// when falling, and keeps it in proxyTarget. MovePlayer destroys it when the move ends or is
    /// cancelled. Nothing is spawned when no target is set.
    /// </summary>
    void SpawnProxy(bool isFalling)
    {
        if (newPosition != Vector3.zero)
        {
            proxyTarget = ((GameObject)Instantiate(Resources.Load("Proxy"))).transform;
            proxyTarget.position = newPosition;
            if (isFalling)
            {
                proxyTarget.position = fallPosition;
            }
        }
    }

    /// <summary>
    /// Kills the player once; repeated calls return immediately. An active bridge first detaches,
    /// so it falls out of the gap. The effects, input clearing and Death clip run before dead is
    /// set, because SetAnimationValue and PlayAnimation ignore dead players.
    /// </summary>
    public void Dead()
    {
        if (dead)
            return ;
        if (transformation.MorphMode == Transformation.MorphModes.Bridge && state == MorphState.Active)
        {
            DetachBridge();
        }
        GetComponent<ShadowSystem>().DeathEffect(0.44f);
        pInput.ClearControl();
        SFX.PlayAudio("Death");
        SetAnimationValue("Status", AnimationType.Idle);
        PlayAnimation("Death", transformation.MorphMode);
        dead = true;
        StartCoroutine(Dying());
    }
    /// <summary>
    /// Waits for the end of the frame, then keeps waiting until at least 0.7 s have passed and the
    /// Death state has ended. If the shape's animator object is inactive, only the timer counts. It
    /// then calls ShowAd on the main camera's SwitchManager and fades out to a reload of the
    /// current scene, found by its build index.
    /// </summary>
    IEnumerator Dying()
    {
        yield return new WaitForEndOfFrame();
        var timer = Time.time + 0.7f;
        var animator = pushAnimator;
        switch (transformation.MorphMode)
        {
            case Transformation.MorphModes.Weight:
                animator = weightAnimator;
                break ;
            case Transformation.MorphModes.Jump:
                animator = jumpAnimator;
                break ;
            case Transformation.MorphModes.Bridge:
                animator = bridgeAnimator;
                break ;
        }
        var stateInfo = new AnimatorStateInfo();
        if (animator.gameObject.activeSelf)
            stateInfo = animator.GetCurrentAnimatorStateInfo(0);
        while (stateInfo.IsName("Base.Death") || timer > Time.time)
        {
            if (animator.gameObject.activeSelf)
                stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            yield return new WaitForEndOfFrame();
        }
        Camera.main.GetComponent<SwitchManager>().ShowAd();
        var levelToLoad = SceneUtility.GetBuildIndexByScenePath(SceneManager.GetActiveScene().path);
        GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, levelToLoad);
    }
}
