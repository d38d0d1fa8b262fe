/*
 * Builds small levels through Engine.AddScene, loads them, readies AirConsole and connects one
 * phone per character, then drives characters with phone buttons and checks positions, death and
 * morph state after running the engine for set times. Level must come first in every test, because
 * phones are connected only after the scene has run and AirConsole is ready. Tap releases a button
 * after one frame, while some tests use Press, Frame and Run directly to look at a move in
 * progress or to hold a button across frames. Crate and Probe assemble crates by hand, with tags,
 * a layer and probe transforms.
 */
using System;
using System.Linq;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Walking and falling, jumping, bridges, pushing characters and crates, in levels built
/// as a scene holds them and driven by phones.
/// </summary>
public class MovementTests : GameTest
{
    /// <summary>
    /// The AirConsole object, the camera, a door far off, ground blocks at y = 0 for the given x and
    /// the characters under a parent; phone n then drives the n-th character by name (A Jump, B Weight,
    /// C Bridge, D Push).
    /// </summary>
    static void Level(int[] ground, Action extra, params (string name, float x, float y)[] characters)
    {
        // The builder runs when the scene loads, so everything it creates, including what extra
        // adds, lives in that scene.
        Engine.AddScene("Level 1", () =>
        {
            new GameObject("AirConsole").AddComponent<AirConsole>();
            Scenes.LevelCamera();
            // The door sits at x = 40, far from every cell the tests use.
            Scenes.Door(40, 1);
            foreach (int x in ground) Scenes.Block(x, 0);
            var all = new GameObject("Characters");
            foreach (var c in characters) Scenes.Character(c.name, c.x, c.y).transform.SetParent(all.transform);
            // Extra runs after the ground and characters exist; null adds nothing.
            extra?.Invoke();
        });
        Engine.LoadFirstScene();
        // The scene runs for 0.2 seconds before AirConsole becomes ready and phones connect.
        Engine.Run(0.2f);
        AirConsole.instance.BecomeReady("code");
        // Device ids 1 to n connect in order, so phone n drives the n-th tuple; most tests park
        // the characters they don't drive at x = 20 or beyond.
        for (int i = 1; i <= characters.Length; i++) AirConsole.instance.Connect(i);
    }

    /// <summary>
    /// The range is inclusive, so Span(-1, 6) gives the eight values -1 to 6; Span(3, 2) gives an
    /// empty array.
    /// </summary>
    static int[] Span(int from, int to) { return Enumerable.Range(from, to - from + 1).ToArray(); }

    /// <summary>Presses a direction for one frame, so one move starts, then runs on.</summary>
    static void Tap(int phone, string button, float seconds = 0.6f)
    {
        Press(phone, button);
        // Exactly one frame passes with the button down, so only one move starts.
        Engine.Frame();
        Press(phone, button, false);
        // The default 0.6 seconds is long enough for a one-cell step to finish, as
        // Walking_StepsOneCellWithAProxyOnTheTarget shows.
        Engine.Run(seconds);
    }

    static PlayerMovement M(string name) { return GameObject.Find(name).GetComponent<PlayerMovement>(); }
    static Vector3 At(string name) { return GameObject.Find(name).transform.position; }
    /// <summary>
    /// Finds the instantiated proxy by its clone name; returns null once none exists.
    /// </summary>
    static GameObject Proxy() { return GameObject.Find("Proxy(Clone)"); }

    /// <summary>A crate as a scene holds it: its PushableSurface child on the Pushable layer, a sprite, and its probes.</summary>
    static PushableObject Crate(float x, float y, int size = 1)
    {
        // The tag goes on the parent, while the surface child carries its own tag, the Pushable
        // layer and the collider.
        var crate = new GameObject("Crate") { tag = "PushableObject" };
        crate.transform.position = new Vector3(x, y, 0);
        var surface = Scenes.Child(crate, "PushableSurface");
        surface.tag = "PushableSurface";
        surface.layer = LayerMask.NameToLayer("Pushable");
        surface.AddComponent<BoxCollider2D>();
        Scenes.Child(surface, "Sprite").AddComponent<SpriteRenderer>().materials = new[] { new Material() };
        var box = crate.AddComponent<PushableObject>();
        box.size = size;
        // Probes sit 0.75 to either side and 0.75 below the crate's centre.
        box.leftColliders = new[] { Probe(crate, -0.75f, 0) };
        box.rightColliders = new[] { Probe(crate, 0.75f, 0) };
        box.bottomCollider = Probe(crate, 0, -0.75f);
        return box;
    }

    /// <summary>A crate's probe: a point with a 0.2 box as its scale, no collider of its own.</summary>
    static Transform Probe(GameObject crate, float x, float y)
    {
        var probe = Scenes.Child(crate, "Probe").transform;
        probe.localPosition = new Vector3(x, y, 0);
        probe.localScale = new Vector3(0.2f, 0.2f, 1);
        return probe;
    }

    [Fact]
    public void Walking_StepsOneCellWithAProxyOnTheTarget()
    {
        // B stands on ground from -1 to 6 and A is parked away at x = 20.
        Level(Span(-1, 6), null, ("A", 20, 1), ("B", 1, 1));
        Press(2, "btnRight");
        Engine.Frame();
        Press(2, "btnRight", false);
        // The proxy is on the target cell in the same frame the move starts, before B has moved.
        Assert.Equal(new Vector3(2, 1, 0), Proxy().transform.position);
        Engine.Run(0.1f);
        // After 0.1 seconds B is part-way between cells 1 and 2.
        Assert.InRange(At("B").x, 1.3f, 1.7f);
        Engine.Run(0.5f);
        Assert.Equal(new Vector3(2, 1, 0), At("B"));
        // The proxy is removed once the move ends.
        Assert.Null(Proxy());
        Assert.False(M("B").Moving);
    }

    [Fact]
    public void Walking_AWallStopsItAndAnEdgeDropsItOntoTheGroundBelow()
    {
        // Ground is only at x = 1, with a wall at (2, 1) and a lower block at (0, -1).
        Level(new[] { 1 }, () => { Scenes.Block(2, 1); Scenes.Block(0, -1); }, ("A", 20, 1), ("B", 1, 1));
        Tap(2, "btnRight");
        Assert.Equal(new Vector3(1, 1, 0), At("B"));
        Assert.Null(Proxy());
        Press(2, "btnLeft");
        Engine.Frame();
        Press(2, "btnLeft", false);
        // The proxy for the left step is at (0, 0), the cell above the lower block, not level with
        // B.
        Assert.Equal(new Vector3(0, 0, 0), Proxy().transform.position);
        Engine.Run(0.8f);
        Assert.Equal(new Vector3(0, 0, 0), At("B"));
        Assert.False(M("B").IsDead);
    }

    [Fact]
    public void Walking_OffAnEdgeOverNothingItDiesBelowMinusTwo()
    {
        Level(new[] { 1 }, null, ("A", 20, 1), ("B", 1, 1));
        // After 0.3 seconds B is still alive; by 0.7 seconds it has fallen below y = -2 and is
        // dead.
        Tap(2, "btnRight", 0.3f);
        Assert.False(M("B").IsDead);
        Engine.Run(0.4f);
        Assert.True(M("B").IsDead);
        Assert.True(At("B").y < -2);
    }

    [Fact]
    public void Walking_AProxyKeepsOthersOutOfTheCellItHolds()
    {
        // A at 3 and B at 1 both target cell 2.
        Level(Span(0, 4), null, ("A", 3, 1), ("B", 1, 1));
        Press(2, "btnRight");
        Engine.Frame();
        // A presses one frame after B, when B's proxy already holds cell 2; the zero-second Tap
        // just presses, steps a frame and releases.
        Tap(1, "btnLeft", 0f);
        Press(2, "btnRight", false);
        Engine.Run(0.5f);
        Assert.Equal(new Vector3(2, 1, 0), At("B"));
        Assert.Equal(new Vector3(3, 1, 0), At("A"));
    }

    [Fact]
    public void Jumping_ClimbsOntoABlockAndOntoACharacter()
    {
        // Blocks at (2, 1) and (3, 1) form a one-high step, and B stands on the second one.
        Level(Span(0, 4), () => { Scenes.Block(2, 1); Scenes.Block(3, 1); }, ("A", 1, 1), ("B", 3, 2));
        Tap(1, "btnRight");
        Assert.Equal(new Vector3(2, 2, 0), At("A"));
        Tap(1, "btnRight");
        // A ends on top of B, and B stays where it was.
        Assert.Equal(new Vector3(3, 3, 0), At("A"));
        Assert.Equal(new Vector3(3, 2, 0), At("B"));
    }

    [Fact]
    public void Jumping_NoClimbUpATwoHighWallOrUnderARoof()
    {
        // A two-high wall stands at x = 2, and a block at (0, 2) roofs the cell left of A.
        Level(Span(-1, 2), () => { Scenes.Block(2, 1); Scenes.Block(2, 2); Scenes.Block(-1, 1); Scenes.Block(0, 2); }, ("A", 1, 1));
        Tap(1, "btnRight");
        Assert.Equal(new Vector3(1, 1, 0), At("A"));
        Tap(1, "btnLeft");
        Assert.Equal(new Vector3(0, 1, 0), At("A"));
        Tap(1, "btnLeft");
        // From (0, 1) the climb onto (-1, 1) is refused, because the block at (0, 2) sits right
        // above A.
        Assert.Equal(new Vector3(0, 1, 0), At("A"));
    }

    [Fact]
    public void Jumping_LeapsAOneCellGapButIntoNothingItDies()
    {
        // A gap at x = 2 lies between the only two ground blocks.
        Level(new[] { 1, 3 }, null, ("A", 1, 1));
        Tap(1, "btnRight");
        Assert.Equal(new Vector3(3, 1, 0), At("A"));
        Assert.False(M("A").IsDead);
        // Past x = 3 nothing is below, so this move kills A.
        Tap(1, "btnRight", 0.6f);
        Assert.True(M("A").IsDead);
    }

    [Fact]
    public void Bridges_StretchesOverAGapAnotherWalksAcrossAndItDetachesOntoWhatLiesBelow()
    {
        // A gap at x = 2 with a block far below at (2, -3); C steps into it and becomes an active
        // bridge at (2, 0).
        Level(new[] { -1, 0, 1, 3, 4 }, () => Scenes.Block(2, -3), ("A", 20, 1), ("B", 0, 1), ("C", 1, 1));
        Tap(3, "btnRight");
        Assert.Equal(new Vector3(2, 0, 0), At("C"));
        Assert.Equal(PlayerMovement.MorphState.Active, M("C").State);
        // B crosses from 0 to 3, passing over C.
        for (int i = 0; i < 3; i++) Tap(2, "btnRight", 0.4f);
        Assert.Equal(new Vector3(3, 1, 0), At("B"));
        Assert.Equal(new Vector3(2, 0, 0), At("C"));
        // With nobody on it, morphing detaches C, which falls onto the block at (2, -3) and lives.
        Press(3, "btnMorph");
        Engine.Run(1f);
        Assert.Equal(new Vector3(2, -2, 0), At("C"));
        Assert.False(M("C").IsDead);
    }

    [Fact]
    public void Bridges_NoBridgeOverAOneBlockDrop()
    {
        // C drops one block onto (2, -1) and stays inactive; its next step right, past that block,
        // makes it an active bridge at (3, -1).
        Level(new[] { 1 }, () => Scenes.Block(2, -1), ("A", 20, 1), ("B", 21, 1), ("C", 1, 1));
        Tap(3, "btnRight");
        Assert.Equal(new Vector3(2, 0, 0), At("C"));
        Assert.Equal(PlayerMovement.MorphState.Inactive, M("C").State);
        Tap(3, "btnRight");
        Assert.Equal(new Vector3(3, -1, 0), At("C"));
        Assert.Equal(PlayerMovement.MorphState.Active, M("C").State);
    }

    [Fact]
    public void Bridges_HeldWhileStoodOnThenGetsUpWhenTurnedBack()
    {
        // The gap at x = 2 is bridged by C, and B walks onto it.
        Level(new[] { 0, 1, 3, 4 }, null, ("A", 20, 1), ("B", 0, 1), ("C", 1, 1));
        Tap(3, "btnRight");
        Tap(2, "btnRight", 0.4f);
        Tap(2, "btnRight", 0.4f);
        Assert.Equal(new Vector3(2, 1, 0), At("B"));
        // While B stands on it, turning back leaves C as a bridge.
        Tap(3, "btnLeft");
        Assert.Equal(new Vector3(2, 0, 0), At("C"));
        Assert.Equal(PlayerMovement.MorphState.Active, M("C").State);
        Tap(2, "btnRight", 0.4f);
        // Once B has moved on to 3, the same turn brings C back up to (1, 1) and inactive.
        Tap(3, "btnLeft");
        Assert.Equal(new Vector3(1, 1, 0), At("C"));
        Assert.Equal(PlayerMovement.MorphState.Inactive, M("C").State);
    }

    [Fact]
    public void PushingCharacters_APusherPushesAPushBodyOneCell()
    {
        // A size-2 crate at 3 has C and D lined up behind it; morphing puts C into push mode.
        Level(Span(0, 6), () => Crate(3, 1, 2), ("A", 20, 1), ("B", 21, 1), ("C", 1, 1), ("D", 2, 1));
        Press(3, "btnMorph");
        Engine.Run(0.2f);
        Assert.Equal(Transformation.MorphModes.Push, GameObject.Find("C").GetComponent<Transformation>().MorphMode);
        // C pushes D, and D pushes the crate, so all three move one cell right.
        Tap(3, "btnRight", 1f);
        Assert.Equal(new Vector3(3, 1, 0), At("D"));
        Assert.Equal(new Vector3(2, 1, 0), At("C"));
        Assert.Equal(new Vector3(4, 1, 0), At("Crate"));
    }

    [Fact]
    public void PushingCharacters_WithAClearFrontNobodyMoves()
    {
        // Nothing stands in front of D.
        Level(Span(0, 6), null, ("A", 20, 1), ("B", 21, 1), ("C", 1, 1), ("D", 2, 1));
        Press(3, "btnMorph");
        Engine.Run(0.2f);
        Press(3, "btnRight");
        Engine.Run(0.5f);
        Assert.Equal(new Vector3(1, 1, 0), At("C"));
        Assert.Equal(new Vector3(2, 1, 0), At("D"));
        // While right is held, C stays Activating and neither character moves.
        Assert.Equal(PlayerMovement.MorphState.Activating, M("C").State);
        Press(3, "btnRight", false);
        Engine.Run(0.1f);
        // Releasing the button returns both characters to Inactive.
        Assert.Equal(PlayerMovement.MorphState.Inactive, M("C").State);
        Assert.Equal(PlayerMovement.MorphState.Inactive, M("D").State);
    }

    [Fact]
    public void Crates_APusherMovesACrateOneTile()
    {
        // D alone, on phone 4, pushes a size-1 crate from 3 to 4.
        Level(Span(0, 6), () => Crate(3, 1), ("A", 20, 1), ("B", 21, 1), ("C", 22, 1), ("D", 2, 1));
        Tap(4, "btnRight", 1f);
        Assert.Equal(new Vector3(4, 1, 0), At("Crate"));
        Assert.Equal(new Vector3(3, 1, 0), At("D"));
    }

    [Fact]
    public void Crates_AWallOrTooFewPushersHoldIt()
    {
        PushableObject light = null, heavy = null;
        // D sits between a light crate backed by a wall at (4, 1) and a size-2 crate at x = 1.
        Level(Span(-1, 4), () => { light = Crate(3, 1); heavy = Crate(1, 1, 2); Scenes.Block(4, 1); },
            ("A", 20, 1), ("B", 21, 1), ("C", 22, 1), ("D", 2, 1));
        Tap(4, "btnRight");
        Tap(4, "btnLeft");
        Assert.Equal(new Vector3(3, 1, 0), light.transform.position);
        // D alone can't move the size-2 crate, and the wall holds the light one.
        Assert.Equal(new Vector3(1, 1, 0), heavy.transform.position);
        Assert.Equal(new Vector3(2, 1, 0), At("D"));
    }

    [Fact]
    public void Crates_FallsCrushingWhatItLandsOnToTheSurfaceBelow()
    {
        // B stands on a block at (4, -2), below the cell the crate is pushed into.
        Level(Span(0, 3), () => { Crate(3, 1); Scenes.Block(4, -2); },
            ("A", 20, 1), ("B", 4, -1), ("C", 22, 1), ("D", 2, 1));
        Tap(4, "btnRight", 1f);
        Assert.True(M("B").IsDead);
        // The crate kills B and rests on the block in B's former cell.
        Assert.Equal(new Vector3(4, -1, 0), At("Crate"));
        Assert.False(M("D").IsDead);
    }

    [Fact]
    public void Crates_RespawnsAfterALongFallCrushingWhoStandsThere()
    {
        var crate = (PushableObject)null;
        // The only block below is at (4, -5), far under the drop.
        Level(Span(0, 3), () => { crate = Crate(3, 1); Scenes.Block(4, -5); }, ("A", 20, 1), ("B", 21, 1), ("C", 22, 1), ("D", 2, 1));
        Tap(4, "btnRight", 1.2f);
        Assert.True(crate.IsDead);
        // While dead, the crate is held one cell above its starting cell.
        Assert.Equal(new Vector3(3, 2, 0), crate.transform.position);
        Engine.Run(1.2f);
        Assert.False(crate.IsDead);
        Assert.Equal(new Vector3(3, 1, 0), crate.transform.position);
        // After respawning, the crate lands back on (3, 1), where D now stands after the push, and
        // kills it.
        Assert.True(M("D").IsDead);
    }
}
