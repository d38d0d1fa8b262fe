using System;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Weight platform, wind, laser, enemy, fly and shadows, in levels built as a
/// scene holds them and driven by phones (or the keyboard without AirConsole).
/// </summary>
public class HazardTests : GameTest
{
    // ---- level pieces ----

    /// <summary>Loads a level: camera, a door out of the way, the given pieces, and the phone plugin if asked.</summary>
    static void Level(Action build, bool phones = false)
    {
        Engine.AddScene("Level 1", () =>
        {
            if (phones) new GameObject("AirConsole").AddComponent<AirConsole>();
            Scenes.LevelCamera();
            Scenes.Door(-20, 20);
            build();
        });
        Engine.LoadFirstScene();
    }

    static void Ground(int from, int to, int y) { for (int x = from; x <= to; x++) Scenes.Block(x, y); }

    /// <summary>Phones 1..n join; each takes the next character in name order.</summary>
    static void Join(int phones)
    {
        AirConsole.instance.BecomeReady("code");
        for (int id = 1; id <= phones; id++) AirConsole.instance.Connect(id);
        Engine.Run(0.2f);
    }

    static Vector3 At(string name) { return GameObject.Find(name).transform.position; }

    /// <summary>A platform whose left cell is x: pivot on its left edge, x scale = size, and a thin
    /// WeightSurface on top for characters to step on.</summary>
    static Transform Platform(int x, int y, int size)
    {
        var go = new GameObject("Weight Platform");
        go.transform.position = new Vector3(x - 0.5f, y, 0);
        go.transform.localScale = new Vector3(size, 1, 1);
        var surface = Scenes.Child(go, "WeightSurface");
        surface.tag = "WeightSurface";
        surface.transform.localPosition = new Vector3(0.5f, 0, 0);
        var collider = surface.AddComponent<BoxCollider2D>();
        collider.offset = new Vector2(0, 0.25f);
        collider.size = new Vector2(1, 0.5f);
        go.AddComponent<WeightPlatform>();
        return go.transform;
    }

    // ---- weight platform ----

    /// <summary>Ground at y 3 left of a size-2 platform (cells 3, 4), a wall at (5, 4), the floor
    /// below it at y 0 and a lower way out on the right at y 1; all raised by y.</summary>
    static Transform PlatformLevel(int y = 0)
    {
        Transform platform = null;
        Level(() =>
        {
            Ground(-1, 2, 3 + y);
            Scenes.Block(5, 4 + y);
            Ground(3, 4, 0 + y);
            Ground(5, 7, 1 + y);
            Scenes.Block(8, 2 + y);
            platform = Platform(3, 3 + y, 2);
            Scenes.Character("Player 1", 1, 4 + y);
            Scenes.Character("Player 2", 2, 4 + y);
        }, phones: true);
        Join(2);
        return platform;
    }

    [Fact]
    public void WeightPlatform_SinksUnderItsSizeInWeights_RisesWhenTheyLeave()
    {
        var platform = PlatformLevel();
        Press(2, "btnRight");
        Engine.Run(0.5f);
        Press(2, "btnRight", false);
        Press(1, "btnMorph");
        Press(1, "btnRight");
        Engine.Run(0.5f);
        Press(1, "btnRight", false);
        Engine.Run(1f);
        Assert.Equal(1, platform.position.y);
        Assert.Equal(new Vector3(3, 2, 0), At("Player 1"));
        Assert.Equal(new Vector3(4, 2, 0), At("Player 2"));
        Press(1, "btnRight");
        Press(2, "btnRight");
        Engine.Run(0.3f);
        Assert.Equal(1, platform.position.y);
        for (int i = 0; i < 60 && platform.position.y == 1; i++) Engine.Frame();
        Engine.Run(0.2f);
        Assert.InRange(platform.position.y, 1.5f, 2.9f); // glides back up over 0.4 s
        Engine.Run(1.3f);
        Assert.Equal(new Vector3(6, 2, 0), At("Player 1"));
        Assert.Equal(3, platform.position.y);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-3)] // it halts below zero too
    public void WeightPlatform_CountsWeightsStandingOnIt_HaltsAtAWholeHeightWhenOneLeavesWeight(int y)
    {
        var platform = PlatformLevel(y);
        Press(2, "btnRight");
        Engine.Run(0.5f);
        Press(2, "btnRight", false);
        Engine.Run(0.5f);
        Assert.Equal(3 + y, platform.position.y); // one Weight on it, one light character in the level
        Press(1, "btnMorph");
        Engine.Run(0.5f);
        Assert.Equal(3 + y, platform.position.y); // two Weights in the level, still one on it
        Press(1, "btnRight");
        for (int i = 0; i < 60 && platform.position.y > 2.7f + y; i++) Engine.Frame();
        Press(1, "btnRight", false);
        Assert.InRange(platform.position.y, 2.1f + y, 2.7f + y);
        Press(1, "btnMorph"); // Weight -> Bridge: one Weight short, it halts at the next whole height
        Engine.Run(1f);
        Assert.Equal(2 + y, platform.position.y);
        Assert.Equal(new Vector3(4, 3 + y, 0), At("Player 2"));
        for (int i = 0; i < 2; i++) { Press(1, "btnMorph"); Engine.Run(0.5f); } // Bridge -> Push -> Jump
        Press(1, "btnMorph"); // -> Weight: two Weights on it again
        for (int i = 0; i < 60 && platform.position.y > 1.99f + y; i++) Engine.Frame();
        Assert.InRange(platform.position.y, 1.5f + y, 1.99f + y); // sinks on from there, no jump
    }

    // ---- wind ----

    /// <summary>A wind blower with its blower model, draft particles and shadow; the draft meets
    /// blocks, characters and crates.</summary>
    static WindManager Wind(float x, float y, WindManager.Directions direction, bool upsideDown = false)
    {
        var go = new GameObject("Wind");
        go.transform.position = new Vector3(x, y, 0);
        var wind = go.AddComponent<WindManager>();
        wind.blower = Scenes.Child(go, "Blower").transform;
        wind.draft = Scenes.Child(go, "Draft").AddComponent<ParticleSystem>();
        Scenes.Child(go, "ShadowSprite").AddComponent<SpriteRenderer>();
        wind.direction = direction;
        wind.upsideDown = upsideDown;
        wind.interactiveLayers = LayerMask.GetMask("Default", "Player", "Pushable");
        return wind;
    }

    static float Lifetime(ParticleSystem particles) { return particles.main.startLifetime.constant; }
    static PlayerMovement Player(string name) { return GameObject.Find(name).GetComponent<PlayerMovement>(); }

    [Fact]
    public void Wind_PushesLightCharactersACellAtATime_AHeavyOneBlocksIt()
    {
        WindManager wind = null;
        Level(() =>
        {
            Ground(-1, 12, 0);
            Scenes.Block(11, 1);
            wind = Wind(0, 1, WindManager.Directions.Right);
            Scenes.Character("Player 1", 2, 1); // Jump
            Scenes.Character("Player 2", 5, 1); // Weight
            Scenes.Character("Player 3", 7, 1); // Bridge
        });
        Engine.Run(1.1f);
        Assert.InRange(At("Player 1").x, 3f, 3.1f); // one cell a second at wind force 5
        Engine.Run(2f);
        Assert.Equal(new Vector3(4, 1, 0), At("Player 1")); // held before the heavy Player 2
        Assert.Equal(new Vector3(5, 1, 0), At("Player 2"));
        Assert.Equal(new Vector3(7, 1, 0), At("Player 3")); // beyond the blocker: not pushed
        Assert.True(Player("Player 1").Winded);
        Assert.False(Player("Player 3").Winded);
        Assert.Equal(4 / 3f, Lifetime(wind.draft), 4); // floor(4.6) / (1.5 * 2)
        Engine.PressButton("Morph"); // Player 1 turns heavy and becomes the blocker
        Engine.Run(0.2f);
        Assert.Equal(1f, Lifetime(wind.draft), 4); // floor(3.6) / 3
    }

    [Fact]
    public void Wind_LeftAndUpsideDown_HoldsALightCharacter_NotAHeavyOne()
    {
        WindManager wind = null, open = null;
        Level(() =>
        {
            Ground(-1, 12, 0);
            Scenes.Block(0, 1);
            wind = Wind(8, 1, WindManager.Directions.Left, upsideDown: true);
            open = Wind(30, 10, WindManager.Directions.Right);
            Ground(32, 42, 9);
            Scenes.Block(20, 0);
            Scenes.Character("Player 1", 4, 1);
            Scenes.Character("Player 2", 20, 1); // Weight, out of the way
            Scenes.Character("Player 3", 33, 10); // Bridge, in the open wind's way
        });
        Engine.Run(3.5f);
        Assert.Equal(180, wind.transform.eulerAngles.z, 3);
        Assert.Equal(1.22f, wind.transform.position.y, 4);
        Assert.Equal(new Vector3(1, 1, 1), wind.blower.localScale);
        Assert.False(wind.transform.Find("ShadowSprite").GetComponent<SpriteRenderer>().enabled);
        Assert.Equal(new Vector3(1, 1, 0), At("Player 1"));
        Assert.Equal(7 / 3f, Lifetime(wind.draft), 4); // the wall at 0.5: floor(7.5) / 3
        Assert.Equal(10, Lifetime(open.draft), 4); // only a light character in its way: as if 30 units off
        Engine.SetAxis("Horizontal", 1);
        Engine.Run(1f);
        Assert.Equal(new Vector3(1, 1, 0), At("Player 1")); // light: held by the wind
        Engine.PressButton("Morph");
        Engine.Run(0.5f);
        Assert.True(At("Player 1").x >= 2); // heavy: walks against it
    }

    // ---- laser ----

    /// <summary>A laser body with its cannon, the beam particles on the cannon, and a shadow.</summary>
    static LaserManager Laser(float x, float y, LaserManager.Directions surface, LaserManager.Directions direction)
    {
        var go = new GameObject("Laser");
        go.transform.position = new Vector3(x, y, 0);
        var laser = go.AddComponent<LaserManager>();
        laser.cannon = Scenes.Child(go, "Cannon").transform;
        laser.beam = Scenes.Child(laser.cannon.gameObject, "Beam").AddComponent<ParticleSystem>();
        Scenes.Child(go, "ShadowSprite").AddComponent<SpriteRenderer>();
        laser.surfacePlacement = surface;
        laser.direction = direction;
        laser.interactiveLayers = LayerMask.GetMask("Default", "Player", "Pushable");
        return laser;
    }

    [Fact]
    public void Laser_SizesItsBeamToTheFirstHit_KillsOnce_ThenPassesThroughPlayers()
    {
        LaserManager laser = null;
        Level(() =>
        {
            Ground(-1, 8, 0);
            Scenes.Block(3, 5);
            laser = Laser(3, 4, LaserManager.Directions.Up, LaserManager.Directions.Down);
            Scenes.Character("Player 1", 1, 1);
        });
        Engine.Run(0.1f);
        Assert.Equal(new Vector3(3, 4.16f, 0), laser.transform.position); // on the ceiling
        Assert.Equal(180, laser.transform.eulerAngles.z, 3);
        Assert.Equal(270, laser.cannon.eulerAngles.z, 3);
        Assert.Equal(3.66f / 5.7f, Lifetime(laser.beam), 4); // down to the ground at 0.5
        Assert.Equal(642, laser.beam.main.maxParticles);
        var player = Player("Player 1");
        Engine.SetAxis("Horizontal", 1);
        for (int i = 0; i < 60 && At("Player 1").x < 2.5f; i++) Engine.Frame();
        Engine.SetAxis("Horizontal", 0); // its step goes on into the beam at 3
        for (int i = 0; i < 30 && !player.IsDead; i++) Engine.Frame();
        Assert.True(player.IsDead);
        Assert.InRange(At("Player 1").x, 2.5f, 2.9f); // killed as it enters the beam, not on arrival
        Assert.Equal(2.81f / 5.7f, Lifetime(laser.beam), 4); // down to its head at 1.35
        Engine.Run(0.1f);
        Assert.Equal(3.66f / 5.7f, Lifetime(laser.beam), 4); // now through the body to the ground
    }

    [Fact]
    public void Laser_TurnsToEachSurfaceAndDirection_NothingHitGivesThirtyUnits()
    {
        LaserManager onWall = null, onFloor = null, onOtherWall = null;
        Level(() =>
        {
            Scenes.Block(6, 1);
            onWall = Laser(0, 3, LaserManager.Directions.Right, LaserManager.Directions.Up);
            onFloor = Laser(10, 1.4f, LaserManager.Directions.Down, LaserManager.Directions.Left);
            onOtherWall = Laser(20, 5, LaserManager.Directions.Left, LaserManager.Directions.Right);
            Scenes.Block(30, 0);
            Scenes.Character("Player 1", 30, 1);
        });
        Engine.Run(0.1f);
        Assert.Equal(90, onWall.transform.eulerAngles.z, 3);
        Assert.Equal(90, onWall.cannon.eulerAngles.z, 3);
        Assert.False(onWall.transform.Find("ShadowSprite").GetComponent<SpriteRenderer>().enabled);
        Assert.Equal(30 / 5.7f, Lifetime(onWall.beam), 4); // nothing above
        Assert.Equal(5263, onWall.beam.main.maxParticles);
        Assert.Equal(new Vector3(10, 1, 0), onFloor.transform.position); // rounded onto the floor
        Assert.Equal(0, onFloor.transform.eulerAngles.z, 3);
        Assert.Equal(180, onFloor.cannon.eulerAngles.z, 3);
        Assert.True(onFloor.transform.Find("ShadowSprite").GetComponent<SpriteRenderer>().enabled);
        Assert.Equal(3.5f / 5.7f, Lifetime(onFloor.beam), 4); // to the block's face at 6.5
        Assert.Equal(270, onOtherWall.transform.eulerAngles.z, 3);
        Assert.Equal(0, onOtherWall.cannon.eulerAngles.z, 3);
    }

    // ---- enemy ----

    /// <summary>An enemy: tag and layer Enemy, a body collider, an animated model with its
    /// Head_Walking bone, and a shadow.</summary>
    static EnemyMovement Enemy(string name, float x, float y)
    {
        var go = new GameObject(name) { tag = "Enemy", layer = LayerMask.NameToLayer("Enemy") };
        go.transform.position = new Vector3(x, y, 0);
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 0.8f);
        var model = Scenes.Child(go, "Model");
        model.AddComponent<Animator>();
        Scenes.Child(model, "Head_Walking");
        Shadow(go);
        return go.AddComponent<EnemyMovement>();
    }

    static ShadowSystem Shadow(GameObject go)
    {
        var shadow = Scenes.Child(go, "ShadowSprite");
        shadow.transform.localPosition = new Vector3(0, -0.5f, 0);
        shadow.AddComponent<SpriteRenderer>().color = new Color(1, 1, 1, 0.5f);
        return go.AddComponent<ShadowSystem>();
    }

    [Fact]
    public void Enemy_WalksTurnsBackAtAnEdge_KillsACharacterInItsWay()
    {
        EnemyMovement enemy = null;
        Level(() =>
        {
            Ground(1, 6, 0);
            enemy = Enemy("Enemy", 4, 1);
            Scenes.Character("Player 1", 2, 1);
        });
        Engine.Run(2f);
        Assert.Equal(new Vector3(6, 1, 0), enemy.transform.position); // 0.8 s a cell, then the edge
        Engine.Run(1f);
        Assert.True(enemy.transform.position.x < 6); // turned, walking back
        Assert.Equal(240, enemy.transform.GetChild(0).eulerAngles.y, 2);
        var player = Player("Player 1");
        for (int i = 0; i < 240 && !player.IsDead; i++) Engine.Frame();
        Assert.True(player.IsDead);
        Assert.InRange(enemy.transform.position.x, 2.6f, 3f); // touching it at 2
        var position = enemy.transform.position;
        enemy.Dead();
        Assert.True(enemy.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Base.Death"));
        Engine.Run(0.5f);
        Assert.Equal(position, enemy.transform.position);
    }

    [Fact]
    public void Enemy_TurnsBackAtAWall_AndMidStepAtAnotherEnemy()
    {
        EnemyMovement first = null, second = null;
        Level(() =>
        {
            Ground(-1, 10, 0);
            Scenes.Block(9, 1);
            first = Enemy("Enemy 1", 1, 1);
            second = Enemy("Enemy 2", 6, 1);
            Scenes.Block(-1, 4);
            Scenes.Character("Player 1", -1, 5); // up out of their way
        });
        Engine.Run(2f);
        Assert.Equal(new Vector3(8, 1, 0), second.transform.position); // before the wall at 9
        float firstMost = 0, secondLeast = 9;
        for (int i = 0; i < 210; i++)
        {
            Engine.Frame();
            firstMost = Mathf.Max(firstMost, first.transform.position.x);
            secondLeast = Mathf.Min(secondLeast, second.transform.position.x);
        }
        Assert.True(firstMost < 6 && secondLeast > 6); // both turned back halfway into 6
        Assert.True(first.transform.position.x < 5.5f && second.transform.position.x > 6.5f);
    }

    // ---- fly ----

    /// <summary>A fly: tag and layer Enemy, a body collider, an animated model and its Bound marker.</summary>
    static FlyMovement Fly(string name, float x, float y, float boundX, float boundY)
    {
        var go = new GameObject(name) { tag = "Enemy", layer = LayerMask.NameToLayer("Enemy") };
        go.transform.position = new Vector3(x, y, 0);
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 0.6f);
        var model = Scenes.Child(go, "Model");
        model.AddComponent<Animator>();
        Scenes.Child(go, "Bound").transform.position = new Vector3(boundX, boundY, 0);
        var fly = go.AddComponent<FlyMovement>();
        fly.model = model.transform;
        return fly;
    }

    [Fact]
    public void Fly_MovesBetweenStartAndBound_TurningAtEachEnd_KillsACharacterInItsWay()
    {
        FlyMovement fly = null;
        Level(() =>
        {
            Ground(-1, 9, 0);
            fly = Fly("Fly", 2, 1, 5, 1);
            Scenes.Character("Player 1", 8, 1);
        });
        Engine.Run(3.1f); // a second's turn, then two seconds a leg
        Assert.Equal(new Vector3(5, 1, 0), fly.transform.position);
        Assert.False(fly.transform.Find("Bound").gameObject.activeSelf);
        Engine.Run(1.2f);
        Assert.True(fly.transform.position.x < 5);
        Assert.Equal(220, fly.model.eulerAngles.y, 2); // turned to fly left
        Engine.SetAxis("Horizontal", -1); // Player 1 walks into its way, at 5
        for (int i = 0; i < 60 && At("Player 1").x > 5.5f; i++) Engine.Frame();
        Engine.SetAxis("Horizontal", 0);
        Engine.Run(1.6f);
        Assert.Equal(new Vector3(2, 1, 0), fly.transform.position); // back at its start
        var player = Player("Player 1");
        for (int i = 0; i < 240 && !player.IsDead; i++) Engine.Frame();
        Assert.True(player.IsDead);
        Assert.InRange(fly.transform.position.x, 4f, 4.2f);
    }

    [Fact]
    public void Fly_ABlockInItsWayTurnsItBackEarly_FacingBackwardsItNeverTurns()
    {
        FlyMovement fly = null, backwards = null, origin = null;
        Level(() =>
        {
            Scenes.Block(-1, 0);
            Ground(1, 9, 0);
            Scenes.Block(6, 1);
            fly = Fly("Fly", 2, 1, 8, 1);
            backwards = Fly("Backwards", 2, 4, 5, 4);
            backwards.faceBackwards = true;
            backwards.model = null; // found by its Animator
            origin = Fly("Origin", 0, -3, 0, 0);
            Scenes.Character("Player 1", -1, 1);
        });
        float most = 0, top = -3;
        for (int i = 0; i < 258; i++)
        {
            Engine.Frame();
            most = Mathf.Max(most, fly.transform.position.x);
            top = Mathf.Max(top, origin.transform.position.y);
            Assert.Equal(140, backwards.model.eulerAngles.y, 2);
        }
        Assert.Equal(0, top, 3); // a Bound at the world origin is reached like any other
        Assert.InRange(most, 4.9f, 5.05f); // the block's face at 5.5, not the Bound at 8
        Assert.Equal(new Vector3(2, 1, 0), fly.transform.position);
        Assert.InRange(backwards.transform.position.x, 4.5f, 5f); // it went to its Bound and back
    }

    // ---- shadows ----

    [Fact]
    public void Shadow_SitsOnTheSurfaceBelow_FadesWithHeight_MorphAndDeathScaleIt()
    {
        Level(() =>
        {
            Ground(-1, 1, 2);
            Ground(-1, 6, 0);
            Spike(3, 1);
            Scenes.Character("Player 1", 0, 3);
        });
        var shadow = GameObject.Find("ShadowSprite").transform; // unparented: it no longer follows by itself
        var sprite = shadow.GetComponent<SpriteRenderer>();
        Engine.Run(0.1f);
        Assert.Equal(new Vector3(0, 2.5f, 0), shadow.position); // on the ledge's top
        Assert.Equal(0.1875f, sprite.color.a, 4); // 0.5 * (2.5 + 0.8 - 3) / 0.8
        Engine.SetAxis("Horizontal", 1); // one step along the ledge
        Engine.Frame();
        Engine.SetAxis("Horizontal", 0);
        Engine.Run(0.4f);
        Assert.Equal(new Vector3(1, 3, 0), At("Player 1"));
        Assert.Equal(new Vector3(1, 2.5f, 0), shadow.position); // still on the surface below
        Assert.Equal(0.1875f, sprite.color.a, 4);
        Engine.PressButton("Morph"); // Jump -> Weight: the shadow narrows to nothing and back
        float narrowest = 1;
        for (int i = 0; i < 12; i++) { Engine.Frame(); narrowest = Mathf.Min(narrowest, shadow.localScale.x); }
        Assert.Equal(0, narrowest);
        Engine.Run(0.3f);
        Assert.Equal(1, shadow.localScale.x);
        Engine.SetAxis("Horizontal", 1); // off the ledge: a hop, then the fall
        Engine.Run(0.1f);
        Assert.True(At("Player 1").y > 3.1f);
        Assert.Equal(2.5f, shadow.position.y);
        Assert.Equal(At("Player 1").x, shadow.position.x);
        Assert.True(sprite.color.a < 0.1f); // higher, fainter
        var player = Player("Player 1"); // on, down to 2 and into the spike at 3
        for (int i = 0; i < 90 && !player.IsDead; i++) Engine.Frame();
        Assert.True(player.IsDead);
        player.weightAnimator.transform.Find("Bone001").localScale = new Vector3(0.5f, 1, 1); // as the death clip would
        Engine.Frame();
        Assert.Equal(0.5f, shadow.localScale.x); // follows the bone
        Engine.Run(0.45f);
        Assert.Equal(0, shadow.localScale.x);
    }

    [Fact]
    public void Shadow_FollowsTheSurfaceBelow_NothingBelowSendsItFar_NoShadowHidesIt()
    {
        Transform shadow = null, quiet = null;
        Level(() =>
        {
            Ground(0, 3, 0);
            Scenes.Block(4, 1);
            var fly = Fly("Fly", 1, 2, 6, 2);
            Shadow(fly.gameObject);
            shadow = fly.transform.Find("ShadowSprite");
            var other = Fly("Quiet", 1, 5, 3, 5);
            Shadow(other.gameObject).noShadow = true;
            quiet = other.transform.Find("ShadowSprite");
            Scenes.Character("Player 1", 0, 1);
        });
        var sprite = shadow.GetComponent<SpriteRenderer>();
        Engine.Run(1.5f);
        Assert.Equal(new Vector3(At("Fly").x, 0.5f, 0), shadow.position); // on the ground
        Assert.True(sprite.color.a < 0); // 1.5 above it: faded out
        Engine.Run(0.7f);
        Assert.Equal(new Vector3(At("Fly").x, 1.5f, 0), shadow.position); // on the step
        Assert.Equal(0.1875f, sprite.color.a, 4);
        Engine.Run(0.6f);
        Assert.Equal(-10, shadow.position.y); // over the gap
        Assert.False(quiet.GetComponent<SpriteRenderer>().enabled);
        Assert.Equal(GameObject.Find("Quiet").transform, quiet.parent); // left where it was
    }
}
