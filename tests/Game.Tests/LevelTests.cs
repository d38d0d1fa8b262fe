/*
 * Level behaviour is checked end to end: each test registers a Preload scene, a level built from
 * Scenes helpers and any scenes meant to follow, boots them on Engine, readies the AirConsole
 * replacement and connects numbered phones. Phones then act through Press and Deliver while
 * Engine.Run and Engine.Frame advance time. The asserts read the characters' PlayerInput,
 * PlayerMovement and Transformation components, the custom device states and messages each phone
 * got, the persistent store and the active scene. Seat numbers live in MainMenu's static fields
 * and progress in LevelSelectManager's, so tests set or read those directly.
 */
using System;
using System.Linq;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Phones, switching, saving, input, morphing, the exit and death in a level
/// built as a scene holds it, on the Unity stand-in and the AirConsole replacement.
/// </summary>
public class LevelTests : GameTest
{
    /// <summary>A floor from x = -1 to 9, the named characters at their x on it, the door and an exit manager.</summary>
    static void Floor(float door, params (string name, float x)[] characters)
    {
        // Tests later take the SwitchManager from Camera.main in levels built here, so the level
        // camera is what carries it.
        Scenes.LevelCamera();
        // Eleven blocks at y = 0 from x = -1 to 9, so every x a test uses for a character or the
        // door, -1 included, has ground under it.
        for (int x = -1; x <= 9; x++) Scenes.Block(x, 0);
        // Characters stand at y = 1 and are created in argument order, which need not follow their
        // numbers (PhonesInALevel passes 3, 1, 2).
        foreach (var c in characters) Scenes.Character(c.name, c.x, 1);
        Scenes.Door(door, 1);
        new GameObject("Exit Manager").AddComponent<ExitManager>();
    }

    /// <summary>Preload (with the AirConsole object), then the level as scene 1 and the given scenes.</summary>
    static AirConsole Boot(string name, Action level, params string[] after)
    {
        // Preload goes in first, so it is build index 0 and the level index 1; the after scenes
        // follow empty, giving a finished or abandoned level a scene to load by name or index.
        Engine.AddScene("Preload", Scenes.Preload);
        Engine.AddScene(name, level);
        foreach (string scene in after) Engine.AddScene(scene, () => { });
        Engine.LoadFirstScene();
        // This frame lets Preload run and load build index 1, the level, before the plugin is
        // readied.
        Engine.Frame();
        AirConsole.instance.BecomeReady("code");
        Engine.Run(0.2f);   // past the level's replay of the phones already there (0.1 s)
        return AirConsole.instance;
    }

    static AirConsole Boot(string name, Action level, int phones, params string[] after)
    {
        // Phones connect only after Boot's 0.2 s run, so each arrives as a join during the level,
        // not as part of its start-up replay; ids run from 1 to phones.
        var ac = Boot(name, level, after);
        for (int i = 1; i <= phones; i++) ac.Connect(i);
        return ac;
    }

    /// <summary>
    /// These helpers find characters by the name "Player n"; a missing one makes GameObject.Find
    /// return null and the component call throw.
    /// </summary>
    static PlayerInput P(int n) { return GameObject.Find("Player " + n).GetComponent<PlayerInput>(); }
    static PlayerMovement M(int n) { return GameObject.Find("Player " + n).GetComponent<PlayerMovement>(); }
    static Transformation.MorphModes Mode(int n) { return GameObject.Find("Player " + n).GetComponent<Transformation>().MorphMode; }
    static float X(int n) { return GameObject.Find("Player " + n).transform.position.x; }
    static string Scene() { return SceneManager.GetActiveScene().name; }

    /// <summary>Holds a phone's button for the given number of steps (0.2 s each), then lets go.</summary>
    static void Walk(AirConsole ac, int phone, string button, int steps)
    {
        // The button is held steps × 0.2 − 0.1 s, then 0.2 s more lets the move finish; with steps
        // = 1 it is held 0.1 s, which in LeavingTheDoor takes Player 2 from x = 5 to the door at
        // 6.
        Press(phone, button);
        Engine.Run(steps * 0.2f - 0.1f);
        Press(phone, button, false);
        Engine.Run(0.2f);
    }

    /// <summary>The last custom device state a phone was sent.</summary>
    static JToken State(AirConsole ac, int phone)
    {
        // States without a device_id cast to null and are skipped; Last throws if the phone was
        // never sent one.
        return ac.customDeviceStates.Last(s => (int?)s["device_id"] == phone);
    }

    /// <summary>What the AirConsole store keeps for a phone's uid (the answer comes a frame later).</summary>
    static JToken Stored(AirConsole ac, int phone)
    {
        // The handler is attached before the request and removed after the one frame the answer
        // needs, so repeated calls never stack handlers; if nothing arrives in that frame the
        // result stays null.
        JToken data = null;
        Action<JToken> read = d => data = d["uid-" + phone];
        ac.onPersistentDataLoaded += read;
        ac.RequestPersistentData(new System.Collections.Generic.List<string> { "uid-" + phone });
        Engine.Frame();
        ac.onPersistentDataLoaded -= read;
        return data;
    }

    static void Wind(float x)
    {
        // The wind sits at y = 1, the characters' height, and acts only on the Player layer; at x
        // = 0 it reaches Player 1 standing at x = 1.
        var wind = new GameObject("Wind");
        wind.transform.position = new Vector3(x, 1, 0);
        var manager = wind.AddComponent<WindManager>();
        manager.blower = Scenes.Child(wind, "Blower").transform;
        manager.draft = wind.AddComponent<ParticleSystem>();
        manager.interactiveLayers = LayerMask.GetMask("Player");
    }

    /// <summary>
    /// Door markers CM1, CM2, … take the colour of each character in the order they reach the door,
    /// as AllAtTheDoor shows.
    /// </summary>
    static Color Marker(int n) { return GameObject.Find("Door").transform.Find("DoorMarker/CM" + n).GetComponent<SpriteRenderer>().color; }

    [Fact]
    public void PhonesInALevel_TakeSlotsCharactersAndView0()
    {
        // Built without Boot so phone 1 can connect before the level's start-up replay and phone 2
        // during the level.
        Engine.AddScene("Preload", Scenes.Preload);
        Engine.AddScene("Level 1", () => Floor(6, ("Player 3", 3), ("Player 1", 1), ("Player 2", 2)));
        Engine.LoadFirstScene();
        var ac = AirConsole.instance;
        ac.BecomeReady("code");
        ac.Connect(1);       // already there when the level loads, seated in the menu
        // Seats phone 1 in slot one the way the menu would have, so the level's replay gives it
        // Player 1.
        MainMenu.playerOne = 1;
        Engine.Run(0.2f);
        // Counted before phone 2 joins, so the last assert compares only the states that join
        // causes.
        int sent = ac.customDeviceStates.Count;
        ac.Connect(2);       // joins during the level: its state, then every phone's view-0 state

        // The characters were created as 3, 1, 2, yet modes and seats follow the player number,
        // not the creation order.
        Assert.Equal(new[] { Transformation.MorphModes.Jump, Transformation.MorphModes.Weight, Transformation.MorphModes.Bridge },
            new[] { Mode(1), Mode(2), Mode(3) });
        Assert.True(GameObject.Find("Player 3").transform.Find("Body/Bridge").gameObject.activeSelf);
        Assert.Equal((1, 2), (MainMenu.playerOne, MainMenu.playerTwo));
        Assert.Equal((1, 1), (P(1).GetACID(), P(1).GetIndicator()));
        Assert.Equal((2, 2), (P(2).GetACID(), P(2).GetIndicator()));
        Assert.False(P(3).IsControlled);
        Assert.Equal(new[] { "2 2 view-0", "1 1 view-0", "2 2 view-0" },
            ac.customDeviceStates.Skip(sent).Select(s => s["device_id"] + " " + s["player"] + " " + s["view"]));
    }

    [Fact]
    public void PhoneLeaving_FreesItsCharacterAndASparePhoneTakesTheSlot_SetViewSentOnce()
    {
        // Five phones for four characters, so phone 5 is seated as a spectator.
        var ac = Boot("Level 1", () => Floor(6, ("Player 1", 1), ("Player 2", 2), ("Player 3", 3), ("Player 4", 4)), 5);
        Assert.Equal("True view-7", (string)State(ac, 5)["spectator"] + " " + State(ac, 5)["view"]);

        // Phone 2 leaving hands its slot and character to the spare phone 5, which keeps indicator
        // 2 and moves to view-0.
        ac.Disconnect(2);
        Assert.Equal(5, MainMenu.playerTwo);
        Assert.Equal((5, 2), (P(2).GetACID(), P(2).GetIndicator()));
        Assert.Equal("2 view-0", (string)State(ac, 5)["player"] + " " + State(ac, 5)["view"]);

        ac.Disconnect(3);   // no spare phone is left
        Assert.Equal(-1, MainMenu.playerThree);
        Assert.False(P(3).IsControlled);

        // A view set here is picked up within 0.1 s, cleared, and sent once to each phone still
        // present: 1, 4 and 5, since 2 and 3 have left.
        SwitchManager.setView = "view-9";
        Engine.Run(0.1f);
        Assert.Null(SwitchManager.setView);
        Assert.Equal(new[] { 1, 4, 5 }, ac.customDeviceStates.Where(s => (string)s["view"] == "view-9").Select(s => (int)s["device_id"]));
    }

    [Fact]
    public void Switch_MovesControlToTheNextFreeCharacter()
    {
        // One phone and three characters, so Players 2 and 3 are free to switch to.
        var ac = Boot("Level 1", () => Floor(6, ("Player 1", 1), ("Player 2", 2), ("Player 3", 3)), 1);
        Press(1, "btnSwitch");
        Engine.Frame();

        // The old character drops to ACID −1 and indicator 0, the phone gets one message with
        // state 100, and a switch effect is spawned.
        Assert.Equal((1, 1), (P(2).GetACID(), P(2).GetIndicator()));
        Assert.Equal((-1, 0), (P(1).GetACID(), P(1).GetIndicator()));
        Assert.Equal(100, (int)ac.SentTo(1).Single()["state"]);
        Assert.NotNull(GameObject.Find("Switch(Clone)"));

        Press(1, "btnSwitch");   // the search goes on from Player 2
        Engine.Frame();
        Assert.Equal(1, P(3).GetACID());
    }

    [Fact]
    public void Switch_RefusedWhileMovingUnlessWinded_AndWhenAllAreControlled()
    {
        // Player 2 at x = 5 is the one that walks; the wind at x = 0 moves Player 1 at x = 1
        // without input.
        var ac = Boot("Level 1", () => { Floor(9, ("Player 1", 1), ("Player 2", 5), ("Player 3", 7)); Wind(0); }, 2);
        Press(2, "btnRight");   // Player 2 (heavy) walks
        Engine.Run(0.05f);
        Assert.True(M(2).Moving);
        // Refused while Player 2 walks under its own power, so its phone keeps it and Player 3
        // stays free.
        Press(2, "btnSwitch");
        Engine.Frame();
        Assert.Equal(2, P(2).GetACID());
        Assert.False(P(3).IsControlled);
        Press(2, "btnRight", false);

        Assert.True(M(1).Moving && M(1).Winded);   // the wind carries Player 1
        // Allowed even though Player 1 moves, because the wind is what moves it; the search skips
        // the controlled Player 2 and lands on Player 3.
        Press(1, "btnSwitch");
        Engine.Frame();
        Assert.Equal(1, P(3).GetACID());
        Assert.False(P(1).IsControlled);

        ac.Connect(3);   // takes Player 1: now every character is controlled
        // With no free character, switching changes nothing and sends phone 3 nothing at all.
        Press(3, "btnSwitch");
        Engine.Frame();
        Assert.Equal(new[] { 3, 2, 1 }, new[] { P(1).GetACID(), P(2).GetACID(), P(3).GetACID() });
        Assert.Empty(ac.SentTo(3));
    }

    [Fact]
    public void StoreData_CapsTheLevelAt5WithoutPremium_AndStoresTheTutorial()
    {
        // Phone 1 stays non-premium and phone 2 is marked premium, so the same StoreData(8) is
        // stored differently per uid.
        var ac = Boot("Level 1", () => Floor(6, ("Player 1", 1)), 2);
        ac.MarkPremium(2);
        var manager = Camera.main.GetComponent<SwitchManager>();
        manager.StoreData(8);
        manager.StoreTutorialData(3);

        // Without premium the level 8 is stored as 5; the tutorial value is kept as given.
        Assert.True(JToken.DeepEquals(JToken.Parse("{Level:{level:5},Tutorial:{tutorial:3}}"), Stored(ac, 1)));
        Assert.True(JToken.DeepEquals(JToken.Parse("{Level:{level:8},Tutorial:{tutorial:3}}"), Stored(ac, 2)));
    }

    [Fact]
    public void AdMutesAndRestoresTheVolumes_PremiumOfferGoesToEveryPhone()
    {
        var ac = Boot("Level 1", () => Floor(6, ("Player 1", 1)), 2);
        var manager = Camera.main.GetComponent<SwitchManager>();
        float during = -1;
        // Reads both volumes at the moment the ad shows; 0 means both were muted.
        ac.onAdShow += () => during = AudioCheck.VolumeMusic + AudioCheck.VolumeSound;
        manager.ShowAd();
        Assert.Equal(0, during);
        // After the ad both volumes are back at 1.
        Assert.Equal((1f, 1f), (AudioCheck.VolumeMusic, AudioCheck.VolumeSound));

        manager.ShowPremium();
        Assert.True((bool)ac.SentTo(1).Single()["premium"]);
        Assert.True((bool)ac.SentTo(2).Single()["premium"]);
    }

    static Material[] OutlineMaterials(int n)
    {
        // Inactive outlines count too; material 1 of each outline's renderer holds the outline
        // settings checked below.
        return GameObject.Find("Player " + n).GetComponentsInChildren<cakeslice.Outline>(true)
            .Select(o => o.GetComponent<SkinnedMeshRenderer>().materials[1]).ToArray();
    }

    [Fact]
    public void PhoneButtons_MoveAndMorphTheCharacter_OutlineFollowsThePlayer()
    {
        var ac = Boot("Level 1", () =>
        {
            Floor(6, ("Player 1", 1), ("Player 2", 4));
            // Player 2 keeps only two outline objects, so the asserts on it check just the first
            // two.
            P(2).outlines = P(2).outlines.Take(2).ToArray(); // fewer outline objects than four
        }, 2);
        // Phone 9 never connected, so its press reaches no character.
        Press(9, "btnRight");   // a phone that steers nothing
        Assert.Equal(0, P(1).HAxis);

        Press(1, "btnRight");
        Assert.Equal(1, P(1).HAxis);
        // A 0.1 s hold and 0.2 s to settle move Player 1 exactly one block, from x = 1 to 2.
        Engine.Run(0.1f);
        Press(1, "btnRight", false);
        Assert.Equal(0, P(1).HAxis);
        Engine.Run(0.2f);
        Assert.Equal(2, X(1));
        Press(1, "btnLeft");
        Assert.Equal(-1, P(1).HAxis);
        Press(1, "btnLeft", false);

        Press(1, "btnMorph");
        Engine.Run(0.1f);
        Assert.Equal(Transformation.MorphModes.Weight, Mode(1));

        // With AirConsole active the keyboard is not read.
        Engine.SetAxis("Horizontal", 1);
        Engine.PressButton("Morph");
        Engine.Run(0.3f);
        // Keyboard axis and button had no effect: x is still 2 and the mode still Weight.
        Assert.Equal((2f, Transformation.MorphModes.Weight), (X(1), Mode(1)));

        // A steered character's outline has width 7 in its player's colour; after its phone
        // leaves, Player 2's drops to width 0 in PlayerColors[0].
        Assert.All(OutlineMaterials(1), m => Assert.Equal((7f, Scenes.PlayerColors[1]), (m.GetFloat("_Outline"), m.GetColor("_OutlineColor"))));
        Assert.All(OutlineMaterials(2).Take(2), m => Assert.Equal((7f, Scenes.PlayerColors[2]), (m.GetFloat("_Outline"), m.GetColor("_OutlineColor"))));
        ac.Disconnect(2);
        Assert.All(OutlineMaterials(2).Take(2), m => Assert.Equal((0f, Scenes.PlayerColors[0]), (m.GetFloat("_Outline"), m.GetColor("_OutlineColor"))));
    }

    /// <summary>
    /// The group follows LevelSelectManager's current and tutorial levels rather than the scene
    /// name: "Level 3" gives view-4 with current 3 but view-15 with current 1, and "Tutorial 01
    /// Jump" gives view-5 with current 12.
    /// </summary>
    [Theory]
    [InlineData("Level 12", 12, 5, "view-5")]
    [InlineData("Level 25", 25, 5, "view-6")]
    [InlineData("Level 3", 3, 5, "view-4")]
    [InlineData("Level 3", 1, 5, "view-15")]
    [InlineData("Tutorial 02 Bridge", 1, 2, "view-15")]
    [InlineData("Tutorial 01 Jump", 12, 5, "view-5")]
    public void MiniMenu_ShowsAnAdAndGoesToLevelSelectorOnTheLevelsPage(string level, int current, int tutorial, string group)
    {
        var ac = Boot(level, () => Floor(6, ("Player 1", 1)), 1, "LevelSelector");
        LevelSelectManager.currentLevel = current;
        LevelSelectManager.tutorialLevel = tutorial;
        int ads = 0;
        ac.onAdShow += () => ads++;
        // The mini menu shows exactly one ad, sends view-7 to the phone, sets the group, and loads
        // LevelSelector within 0.6 s.
        ac.Deliver(1, new JObject { ["element"] = "miniMenu1" });

        Assert.Equal(1, ads);
        Assert.Equal("view-7", (string)State(ac, 1)["view"]);
        Assert.Equal(group, LevelSelectManager.levelGroup);
        Engine.Run(0.6f);
        Assert.Equal("LevelSelector", Scene());
    }

    [Fact]
    public void WithoutAirConsole_TheKeyboardDrivesTheFirstCharacter()
    {
        // No Preload, so no AirConsole object: the keyboard takes the first character and the
        // others get no control.
        Engine.AddScene("Level 1", () => Floor(6, ("Player 1", 1), ("Player 2", 4)));
        Engine.LoadFirstScene();
        Engine.Frame();
        Assert.Equal((PlayerInput.InputID.Keyboard, 1), (P(1).GetInputID(), P(1).GetIndicator()));
        Assert.True(P(2).NoControl());

        Engine.SetAxis("Horizontal", 1);
        Engine.Run(0.1f);
        Engine.SetAxis("Horizontal", 0);
        Engine.Run(0.2f);
        Assert.Equal(2, X(1));

        Engine.PressButton("Morph");
        Engine.Run(0.1f);
        Assert.Equal(Transformation.MorphModes.Weight, Mode(1));

        // Switch hands the keyboard to Player 2 and leaves Player 1 with no control.
        Engine.PressButton("Switch");
        Engine.Run(0.1f);
        Assert.True(P(1).NoControl());
        Assert.Equal((PlayerInput.InputID.Keyboard, 1), (P(2).GetInputID(), P(2).GetIndicator()));
    }

    [Fact]
    public void PeriodCommaAndR_LoadTheNextPreviousAndSameScene()
    {
        // "." loads the next build index, "," the previous, "r" the current one again; each load
        // is done within 0.6 s.
        Engine.AddScene("Level 1", () => Floor(6, ("Player 1", 1)));
        Engine.AddScene("Level 2", () => Floor(6, ("Player 1", 1)));
        Engine.LoadFirstScene();
        Engine.Frame();
        Engine.PressKey(".");
        Engine.Run(0.6f);
        Assert.Equal("Level 2", Scene());
        Engine.PressKey(",");
        Engine.Run(0.6f);
        Assert.Equal("Level 1", Scene());
        var before = P(1);
        Engine.PressKey("r");
        Engine.Run(0.6f);
        Assert.Equal("Level 1", Scene());
        // == instead of Assert.Null: the reload destroys the old character while the C# reference
        // is still set, and Unity's equality treats a destroyed object as null.
        Assert.True(before == null);
    }

    static string[] ActiveBodies(int n)
    {
        Transform body = GameObject.Find("Player " + n).transform.Find("Body");
        // Names of the Body children that are active, which should be exactly the current mode's
        // body.
        return Enumerable.Range(0, body.childCount).Select(body.GetChild).Where(t => t.gameObject.activeSelf).Select(t => t.name).ToArray();
    }

    [Fact]
    public void Morph_CyclesTheBodiesAndTellsThePhone()
    {
        var ac = Boot("Level 1", () => Floor(6, ("Player 1", 1)), 1);
        Assert.Equal(new[] { "Jump" }, ActiveBodies(1));
        // Four presses run the whole cycle Jump → Weight → Bridge → Push → Jump, each shown as one
        // active body and sent to the phone as morph_name heavy, bridge, strength, jump.
        foreach (var (mode, name) in new[] { (Transformation.MorphModes.Weight, "heavy"), (Transformation.MorphModes.Bridge, "bridge"),
            (Transformation.MorphModes.Push, "strength"), (Transformation.MorphModes.Jump, "jump") })
        {
            Press(1, "btnMorph");
            Engine.Run(0.1f);
            Assert.Equal(mode, Mode(1));
            Assert.Equal(new[] { mode.ToString() }, ActiveBodies(1));
            JToken state = ac.customDeviceStates.Last();
            Assert.Equal((1, name), ((int)state["device_id"], (string)state["morph_name"]));
        }
    }

    [Fact]
    public void NoMorphWhileACharacterStandsOnTop()
    {
        // Player 2 stands at y = 2, right on top of Player 1, so Player 1 may not morph and no
        // morph effect appears.
        var ac = Boot("Level 1", () => { Floor(6, ("Player 1", 1)); Scenes.Character("Player 2", 1, 2); }, 1);
        Press(1, "btnMorph");
        Engine.Run(0.1f);
        Assert.Equal(Transformation.MorphModes.Jump, Mode(1));
        Assert.Null(GameObject.Find("Morph(Clone)"));
    }

    [Fact]
    public void AllAtTheDoor_StopPlayVictoryStoreAndLoadTheNextLevel()
    {
        var ac = Boot("Level 1", Scenes.Level, 2, "Level 2");
        // Player 2 reaches the door first and takes marker 1; Player 1 is not yet stopped.
        Walk(ac, 2, "btnRight", 4);
        Assert.True(M(2).AtLevelExit);
        Assert.Equal(Scenes.PlayerColors[2], Marker(1));
        Assert.False(M(1).IsDead);

        // With both at the door the level ends: both are stopped (IsDead), the victory effect
        // plays, progress moves to level 2 in view-4 and is stored for phone 2's uid, and Level 2
        // loads within 1.5 s.
        Walk(ac, 1, "btnRight", 5);
        Assert.True(M(1).AtLevelExit);
        Assert.Equal(Scenes.PlayerColors[1], Marker(2));
        Assert.True(M(1).IsDead && M(2).IsDead);   // StopMoving
        Assert.NotNull(GameObject.Find("DoorVictory(Clone)"));
        Assert.Equal((2, "view-4"), (LevelSelectManager.currentLevel, LevelSelectManager.levelGroup));
        Assert.True(JToken.DeepEquals(JToken.Parse("{Level:{level:2}}"), Stored(ac, 2)));
        Engine.Run(1.5f);
        Assert.Equal("Level 2", Scene());
    }

    [Fact]
    public void LeavingTheDoor_FreesTheMarkerAndTheOthersAreRecoloured()
    {
        // Player 3 at x = −1 has no phone and never reaches the door, so two arrivals leave the
        // level unfinished.
        var ac = Boot("Level 1", () => Floor(6, ("Player 1", 4), ("Player 2", 5), ("Player 3", -1)), 2);
        Walk(ac, 2, "btnRight", 1);
        Walk(ac, 1, "btnRight", 2);
        Assert.Equal((Scenes.PlayerColors[2], Scenes.PlayerColors[1]), (Marker(1), Marker(2)));

        // Player 2 walks past to x = 7 and leaves the door; Player 1 moves up to marker 1 and
        // marker 2 becomes transparent.
        Walk(ac, 2, "btnRight", 1);   // Player 2 walks out of the door
        Assert.Equal((7f, false), (X(2), M(2).AtLevelExit));
        Assert.Equal((Scenes.PlayerColors[1], 0f), (Marker(1), Marker(2).a));
    }

    /// <summary>
    /// The stored value is the next level's number: 21 after "Level 20" with premium, while without
    /// premium "Level 10" is capped to 5 and "Level 20" stores nothing and offers premium with
    /// view-3 before the Hero screen.
    /// </summary>
    [Theory]
    [InlineData("Level 10", false, "LevelSelector", "{Level:{level:5}}", "view-5")]
    [InlineData("Level 20", false, "Hero", "{}", "view-15")]
    [InlineData("Level 20", true, "LevelSelector", "{Level:{level:21}}", "view-6")]
    [InlineData("Tutorial 04 Heavy", false, "LevelSelector", "{Tutorial:{tutorial:5}}", "view-4")]
    public void ExitDestinations(string level, bool premium, string destination, string stored, string group)
    {
        // The door is at x = 2 and the character at x = 1, so one step reaches it; the empty
        // "Next" scene never loads in these rows.
        var ac = Boot(level, () => Floor(2, ("Player 1", 1)), 1, "Next", "LevelSelector", "Hero");
        if (premium) ac.MarkPremium(1);
        Walk(ac, 1, "btnRight", 1);
        Assert.Equal(destination == "Hero", ac.SentTo(1).Any(m => (bool?)m["premium"] == true));
        Assert.Equal(destination == "Hero", (string)State(ac, 1)["view"] == "view-3");
        Assert.Equal(group, LevelSelectManager.levelGroup);
        Assert.True(JToken.DeepEquals(JToken.Parse(stored), Stored(ac, 1)));
        Engine.Run(1.5f);
        Assert.Equal(destination, Scene());
    }

    [Fact]
    public void OnTheLastSceneNothingLoads()
    {
        // Level 1 is the last build index, so reaching the door stops the character but loads
        // nothing, starts no fade and stores nothing.
        var ac = Boot("Level 1", () => Floor(2, ("Player 1", 1)), 1);
        Walk(ac, 1, "btnRight", 1);
        Assert.True(M(1).IsDead);
        Engine.Run(3f);
        Assert.Equal("Level 1", Scene());
        Assert.NotNull(GameObject.Find("Player 1"));
        Assert.Equal(0, GameObject.Find("CanvasFade").GetComponent<UnityEngine.UI.Image>().color.a);   // no fade began
        Assert.Empty(Stored(ac, 1));
    }

    [Fact]
    public void WithAnAltar_AltarBolaRisesAndTheLoadWaits2s()
    {
        var ac = Boot("Level 1", () =>
        {
            Floor(8, ("Player 1", 1));
            // The altar on its own layer with a collider at x = 2 is where a 0.15 s walk from x =
            // 1 ends the level.
            var altar = new GameObject("Altar") { layer = LayerMask.NameToLayer("Altar") };
            altar.transform.position = new Vector3(2, 1, 0);
            altar.AddComponent<BoxCollider2D>();
            new GameObject("AltarBola").AddComponent<Animator>();
        }, 1, "Level 2");
        var bola = GameObject.Find("AltarBola").GetComponent<Animator>();
        Press(1, "btnRight");
        Engine.Run(0.15f);
        Press(1, "btnRight", false);
        Assert.True(M(1).AtLevelExit && M(1).IsDead);
        Assert.True(bola.GetBool("Rise"));
        Assert.NotNull(GameObject.Find("DoorVictory(Clone)"));
        // Still Level 1 after 3.45 s in all but Level 2 by 3.75 s, well past the 1.5 s that is
        // enough without an altar in AllAtTheDoor.
        Engine.Run(3.3f);
        Assert.Equal("Level 1", Scene());
        Engine.Run(0.3f);
        Assert.Equal("Level 2", Scene());
    }

    [Fact]
    public void Death_PlaysItClearsControlAndAfter07sShowsAnAdAndReloads()
    {
        var ac = Boot("Level 1", () => { Floor(6, ("Player 1", 1)); Spike(2, 1); }, 1);
        int ads = 0;
        ac.onAdShow += () => ads++;
        var player = M(1);
        Press(1, "btnRight");
        // Up to 30 frames are allowed for the walk into the spike at x = 2 to kill the character.
        for (int i = 0; i < 30 && !player.IsDead; i++) Engine.Frame();

        Assert.True(player.IsDead);
        Assert.True(player.jumpAnimator.GetCurrentAnimatorStateInfo(0).IsName("Base.Death"));
        Assert.NotNull(GameObject.Find("Death(Clone)"));
        Assert.False(P(1).IsControlled);
        // The ad comes between 0.65 s and 0.75 s after the death, and the reload within 0.6 s
        // after that.
        Engine.Run(0.65f);
        Assert.Equal(0, ads);
        Engine.Run(0.1f);
        Assert.Equal(1, ads);
        Engine.Run(0.6f);
        Assert.Equal("Level 1", Scene());
        // The old character is destroyed (Unity's == reports it as null) and the reloaded scene
        // has a new Player 1.
        Assert.True(player == null);
        Assert.NotNull(GameObject.Find("Player 1"));
    }
}
