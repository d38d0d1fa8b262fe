/*
 * Boot, audio, fades and the menu scenes are checked by registering scenes on Engine (all of them
 * through Scenes.Register, or a chosen list after Preload), then driving the AirConsole
 * replacement and the keyboard while Engine.Run and Engine.Frame advance time. Phones speak
 * through Deliver with a button message, and the asserts read the last custom state each phone was
 * set, MainMenu's seat fields, LevelSelectManager's progress and group, the audio factors on
 * AudioCheck, the single Jukebox and the active scene. Tests under the second heading pin the edge
 * cases that the first group relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>Boot, music and sound, fades, and the menu scenes that seat the phones.</summary>
public class MenuTests : GameTest
{
    static AirConsole Ac => AirConsole.instance;
    static string Scene => SceneManager.GetActiveScene().name;
    static AudioSource Jukebox => GameObject.Find("Jukebox").GetComponent<AudioSource>();
    /// <summary>
    /// Builds the message a phone button sends, {"data":{"button":b}}.
    /// </summary>
    static JToken Button(string b) => JToken.Parse("{\"data\":{\"button\":\"" + b + "\"}}");
    static void Empty() { }

    /// <summary>The last state set for a phone (the scripts key it as device, playerID or device_id).</summary>
    static JToken Last(int id) => Ac.customDeviceStates.Last(s => (int?)(s["device"] ?? s["playerID"] ?? s["device_id"]) == id);
    static string View(int id) => (string)Last(id)["view"];

    /// <summary>Preload first, then the given scenes in build order; loads Preload and
    /// runs the first frame (Preload loads build index 1), then readies the plugin and connects the phones.</summary>
    static void Boot(int phones, params (string name, Action build)[] scenes)
    {
        Engine.AddScene("Preload", Scenes.Preload);
        // Preload is build index 0 and the given scenes follow in order, so "the next scene" in a
        // test is the next entry here.
        foreach (var s in scenes) Engine.AddScene(s.name, s.build);
        Engine.LoadFirstScene();
        Engine.Frame();
        Ac.BecomeReady("code");
        // Phones connect right after the plugin is ready, with no time run in between.
        for (int i = 1; i <= phones; i++) Ac.Connect(i);
    }

    /// <summary>
    /// The name of the object "You Are Here" currently sits under, or null when it has no parent.
    /// </summary>
    static string Marker => GameObject.Find("You Are Here").transform.parent?.name;

    // ---- the parts at work ----

    [Fact]
    public void Boot_SetsVolumesStartsSong01AndLoadsTheCover()
    {
        // Volumes start at 0 so that their reaching 1 proves loading Preload set them.
        AudioCheck.VolumeMusic = AudioCheck.VolumeSound = 0;
        Scenes.Register();
        Engine.LoadFirstScene();
        Assert.Equal(1f, AudioCheck.VolumeMusic);
        Assert.Equal(1f, AudioCheck.VolumeSound);
        Engine.Frame();
        Assert.Equal("Cover", Scene);
        Assert.Equal("Song01", Jukebox.clip.name);
        Assert.True(Jukebox.isPlaying);
        Assert.NotNull(GameObject.Find("AirConsole"));
    }

    [Fact]
    public void OneJukebox_ASecondMusicObjectLeaves()
    {
        // The Cover scene makes a second music object; after one frame only the first Jukebox and
        // its song remain.
        Boot(0, ("Cover", () => Scenes.Music()));
        var first = GameObject.Find("Jukebox");
        Engine.Frame();
        Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSynch>());
        Assert.Same(first, GameObject.Find("Jukebox"));
        Assert.Equal("Song01", Jukebox.clip.name);
    }

    [Fact]
    public void MusicChange_FadesOutSwapsTheClipAndFadesIn()
    {
        Boot(0, ("Cover", Empty));
        // 1.1 s lets the start-up settle so the Jukebox is at volume 1 before the transition.
        Engine.Run(1.1f);
        var check = Jukebox.GetComponent<AudioCheck>();
        // The fade-out takes about 0.5 s: at 0.25 s Song01 is near half volume with AudioCheck
        // disabled so it does not reset the volume; by 0.55 s World01 plays from near 0, and by
        // 1.05 s it is back at 1 with AudioCheck on again.
        Jukebox.GetComponent<SongTransition>().TransitionEffect("World01", 1);
        Engine.Run(0.25f);
        Assert.Equal("Song01", Jukebox.clip.name);
        Assert.InRange(Jukebox.volume, 0.4f, 0.6f);
        Assert.False(check.enabled);
        Engine.Run(0.3f);
        Assert.Equal("World01", Jukebox.clip.name);
        Assert.True(Jukebox.isPlaying);
        Assert.InRange(Jukebox.volume, 0f, 0.2f);
        Engine.Run(0.5f);
        Assert.Equal(1f, Jukebox.volume);
        Assert.True(check.enabled);
    }

    [Fact]
    public void VolumeRules_SourcesFollowTheMusicAndSoundFactors()
    {
        Boot(0, ("Cover", Empty));
        Engine.Run(1.1f);
        AudioCheck.VolumeMusic = 0.5f;
        AudioCheck.VolumeSound = 0.5f;
        // A new effect starts at the sound factor, 0.5; a later change of the factor reaches the
        // existing source within a frame.
        var jump = SFX.PlayAudio("Jump").GetComponent<AudioSource>();
        Assert.Equal(0.5f, jump.volume);
        AudioCheck.VolumeSound = 0.25f;
        Engine.Frame();
        Assert.Equal(0.5f, Jukebox.volume);
        Assert.Equal(0.25f, jump.volume);
    }

    [Fact]
    public void ReadyAndGameEnd_RaiseAndDropVolumesAndTime()
    {
        Scenes.Register();
        Engine.LoadFirstScene();
        // After the first frames and before the plugin is ready, both volumes sit at 0 even though
        // Preload's load set them to 1.
        Engine.Run(0.1f);
        Assert.Equal(0f, AudioCheck.VolumeMusic);
        Assert.Equal(0f, AudioCheck.VolumeSound);
        Time.timeScale = 0.5f;
        // Ready raises both volumes and resets the time scale to 1 from any value; EndGame drops
        // all three to 0.
        Ac.BecomeReady("code");
        Assert.Equal(1f, AudioCheck.VolumeMusic);
        Assert.Equal(1f, AudioCheck.VolumeSound);
        Assert.Equal(1f, Time.timeScale);
        Ac.EndGame();
        Assert.Equal(0f, AudioCheck.VolumeMusic);
        Assert.Equal(0f, AudioCheck.VolumeSound);
        Assert.Equal(0f, Time.timeScale);
    }

    [Fact]
    public void TheCoverReachedAgainAfterReady_KeepsTheVolumes()
    {
        Scenes.Register();
        Engine.LoadFirstScene();
        Engine.Frame();
        Ac.BecomeReady("code");
        Ac.Connect(1);
        SceneManager.LoadScene("Hero");
        Engine.Run(0.2f);
        // Reaching the Cover again through the Hero screen's skip keeps the volumes at 1.
        Ac.Deliver(1, Button("skip"));
        Engine.Run(2);
        Assert.Equal("Cover", Scene);
        Assert.Equal((1f, 1f), (AudioCheck.VolumeMusic, AudioCheck.VolumeSound));
        Assert.Equal(1f, Jukebox.volume);
    }

    [Fact]
    public void SoundEffects_PrefabsByNameAndAPickedOption()
    {
        var options = new List<AudioClip> { new AudioClip { name = "a" }, new AudioClip { name = "b" } };
        Engine.AddScene("Sounds", () =>
        {
            var go = new GameObject("Options");
            go.AddComponent<AudioSource>();
            // The scene starts with one of the two clips picked and playing, and the options
            // component is gone after a frame.
            go.AddComponent<SoundEffectOptions>().options = options;
        });
        Engine.LoadFirstScene();
        var source = GameObject.Find("Options").GetComponent<AudioSource>();
        Assert.Contains(source.clip, options);
        Assert.True(source.isPlaying);
        Engine.Frame();
        Assert.Null(source.GetComponent<SoundEffectOptions>());

        var door = SFX.PlayAudio("Door");
        Assert.Equal("Door", door.GetComponent<AudioSource>().clip.name);
        // Each PlayAudio call makes a new object; a name with no prefab gives null.
        Assert.NotSame(door, SFX.PlayAudio("Door"));
        Assert.Null(SFX.PlayAudio("Unknown"));
    }

    [Fact]
    public void Fades_FadeInThenFadeOutLoadsTheSceneByName()
    {
        Engine.AddScene("A", () => UnityEngine.Object.Instantiate(Resources.Load("CanvasFade")));
        Engine.AddScene("B", Empty);
        Engine.AddScene("C", Empty);
        Engine.LoadFirstScene();
        Engine.Frame();
        var fade = GameObject.Find("CanvasFade").GetComponent<TransitionManager>();
        // The canvas starts nearly opaque and is clear within 0.5 s.
        Assert.InRange(fade.fadeImage.color.a, 0.9f, 1f);
        Engine.Run(0.5f);
        Assert.Equal(0f, fade.fadeImage.color.a);
        // Fading to "C" skips B, so the scene is found by name; half faded at 0.25 s, loaded by
        // 0.55 s.
        fade.FadeOut("C");
        Engine.Run(0.25f);
        Assert.InRange(fade.fadeImage.color.a, 0.4f, 0.6f);
        Assert.Equal("A", Scene);
        Engine.Run(0.3f);
        Assert.Equal("C", Scene);
    }

    [Fact]
    public void MainMenu_PhonesJoinAndStartLoadsTheNextScene()
    {
        Scenes.Register();
        Engine.LoadFirstScene();
        // Ready before the first run so the menu sees the plugin ready when it starts.
        Ac.BecomeReady("code");
        Engine.Run(0.1f);
        Ac.Connect(1);
        Ac.Connect(2);
        Assert.Equal(1, MainMenu.playerOne);
        Assert.Equal(2, MainMenu.playerTwo);
        // The first phone sees view-2 and the second is told it is player 2; Start sends view-7 to
        // both and loads the next scene, Intro, within 0.6 s.
        Assert.Equal("view-2", View(1));
        Assert.Equal("2", (string)Last(2)["player"]);
        Ac.Deliver(1, Button("start"));
        Assert.Equal("view-7", View(1));
        Assert.Equal("view-7", View(2));
        Engine.Run(0.6f);
        Assert.Equal("Intro", Scene);
    }

    [Fact]
    public void Intro_PlaysTheTimelineThenGoesTwoScenesOn()
    {
        // Progress starts at 4 so that the intro's reset of both values to 1 can be seen.
        LevelSelectManager.currentLevel = LevelSelectManager.tutorialLevel = 4;
        Boot(1, ("Intro", Scenes.Intro), ("Cutscene", Empty), ("Level 1", Empty));
        Engine.Run(0.7f);
        Assert.Equal("Intro", Jukebox.clip.name);
        Assert.Equal(1, MainMenu.playerOne);
        Assert.Equal("view-3", View(1));
        // By 1.5 s the phone has view-7 and progress is reset; by 2.1 s Level 1 loads, skipping
        // Cutscene, with World01 playing.
        Engine.Run(0.8f);
        Assert.Equal("view-7", View(1));
        Assert.Equal(1, LevelSelectManager.currentLevel);
        Assert.Equal(1, LevelSelectManager.tutorialLevel);
        Engine.Run(0.6f);
        Assert.Equal("Level 1", Scene);
        Assert.Equal("World01", Jukebox.clip.name);
    }

    [Fact]
    public void HeroScreen_SeatsPhonesAndSkipGoesToTheCover()
    {
        // Two phones, so the skip sends fourPlayers false along with view-18.
        Boot(2, ("Hero", Scenes.Hero), ("Cover", Empty), ("Level 21", Empty));
        Engine.Run(0.2f);
        Assert.Equal("2", (string)Last(2)["player"]);
        Assert.Equal("view-3", View(2));
        Ac.Deliver(2, Button("skip"));
        Assert.Equal("view-18", View(1));
        Assert.False((bool)Last(1)["fourPlayers"]);
        Engine.Run(0.6f);
        Assert.Equal("Cover", Scene);
    }

    [Fact]
    public void LevelSelect_AnUnlockedLevelLoadsWithItsWorldSong()
    {
        // Level 3 is unlocked and group view-4 is shown on arrival with level 3 in the state.
        LevelSelectManager.currentLevel = 3;
        LevelSelectManager.levelGroup = "view-4";
        Boot(1, ("LevelSelector", Scenes.LevelSelector), ("Level 3", Empty));
        Engine.Run(0.2f);
        Assert.Equal("view-4", View(1));
        Assert.Equal(3, (int)Last(1)["level"]);
        // Picking it sends view-7 and leaves view-0 in SwitchManager.setView for the level to
        // send.
        Ac.Deliver(1, Button("level3"));
        Assert.Equal("view-7", View(1));
        Assert.Equal("view-0", SwitchManager.setView);
        Engine.Run(0.6f);
        Assert.Equal("Level 3", Scene);
        Assert.Equal("World01", Jukebox.clip.name);
    }

    // ---- the rules they rest on ----

    [Fact]
    public void SameSongIsIgnored_StopFadesOutAndStops()
    {
        Boot(0, ("Cover", Empty));
        Engine.Run(1.1f);
        var song = Jukebox.GetComponent<SongTransition>();
        // The clip already playing is not faded: AudioCheck stays on and the volume stays 1;
        // "Stop" fades out and stops within 0.6 s.
        song.TransitionEffect("Song01");
        Engine.Frame();
        Assert.True(Jukebox.GetComponent<AudioCheck>().enabled);
        Assert.Equal(1f, Jukebox.volume);
        song.TransitionEffect("Stop");
        Engine.Run(0.6f);
        Assert.False(Jukebox.isPlaying);
    }

    [Fact]
    public void ASoundSpawnedWhileMuted_IsRemoved()
    {
        Engine.AddScene("Level", Empty);
        Engine.LoadFirstScene();
        AudioCheck.VolumeSound = 0;
        // With the sound factor 0 a new effect is removed after a frame; == null because Unity's
        // equality reports destroyed objects as null.
        var death = SFX.PlayAudio("Death");
        Engine.Frame();
        Assert.True(death == null);
    }

    [Fact]
    public void Fades_DefaultIndexAndAnIgnoredSecondRequest()
    {
        Action canvas = () => UnityEngine.Object.Instantiate(Resources.Load("CanvasFade"));
        Engine.AddScene("A", canvas);
        Engine.AddScene("B", canvas);
        Engine.AddScene("C", Empty);
        Engine.LoadFirstScene();
        Engine.Frame();
        var fade = GameObject.Find("CanvasFade").GetComponent<TransitionManager>();
        // FadeOut without arguments goes to the next build index, B; the second call while it runs
        // is ignored, so C is not reached.
        fade.FadeOut();
        fade.FadeOut("C");
        Engine.Run(0.6f);
        Assert.Equal("B", Scene);
        Engine.Frame();
        // A null name with index 2 loads build index 2, C.
        GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, 2);
        Engine.Run(0.6f);
        Assert.Equal("C", Scene);
    }

    [Fact]
    public void Slots_FourSeatedFifthSpectatorLeaverReplacedOrCleared()
    {
        Boot(2, ("Cover", Scenes.Cover));
        Engine.Run(0.2f);
        Assert.Equal(new[] { 1, 2 }, new[] { MainMenu.playerOne, MainMenu.playerTwo });
        // Phones 3 and 4 fill slots three and four; phone 5 gets view-7 and controller "True" as a
        // spectator.
        for (int i = 3; i <= 5; i++) Ac.Connect(i);
        Assert.Equal(new[] { 3, 4 }, new[] { MainMenu.playerThree, MainMenu.playerFour });
        Assert.Equal("view-7", View(5));
        Assert.Equal("True", (string)Last(5)["controller"]);
        // Phone 5 takes the freed slot two and gets view-2; after phone 3 leaves no spare phone is
        // left, so slot three is −1 until phone 6 joins.
        Ac.Disconnect(2);
        Assert.Equal(5, MainMenu.playerTwo);
        Assert.Equal("view-2", View(5));
        Ac.Disconnect(3);
        Assert.Equal(-1, MainMenu.playerThree);
        Ac.Connect(6);
        Assert.Equal(6, MainMenu.playerThree);
        Ac.Disconnect(1);
        // Phone 1's slot stays −1 for 3 s: seats are never compacted, giving −1, 5, 6, 4.
        Engine.Run(3f);
        Assert.Equal(new[] { -1, 5, 6, 4 }, new[] { MainMenu.playerOne, MainMenu.playerTwo, MainMenu.playerThree, MainMenu.playerFour });
    }

    [Theory]
    [InlineData("continue", 25, 1, "LevelSelector", "view-6", "LocationGreen")]
    [InlineData("continue", 15, 1, "LevelSelector", "view-5", "LocationRed")]
    [InlineData("continue", 7, 5, "LevelSelector", "view-4", null)]
    [InlineData("continue", 7, 4, "LevelSelector", "view-15", null)]
    [InlineData("start", 25, 5, "Level 1", "view-15", null)]
    public void StartOrContinue_LevelGroupFromSavedProgress(string button, int level, int tutorial, string scene, string group, string marker)
    {
        Boot(1, ("Cover", Scenes.Cover), ("Level 1", Empty), ("LevelSelector", Scenes.LevelSelector));
        // Progress is stored for phone 1's uid before the 0.2 s run, so the cover reads it when it
        // starts.
        Ac.StorePersistentData("Level", JToken.FromObject(new { level }), "uid-1");
        Ac.StorePersistentData("Tutorial", JToken.FromObject(new { tutorial }), "uid-1");
        Engine.Run(0.2f);
        Assert.Equal("view-18", View(1));
        // Continue keeps the saved level and picks its group: 25 → view-6 at LocationGreen, 15 →
        // view-5 at LocationRed, 7 → view-4 with tutorial 5 or view-15 with tutorial 4; Start
        // loads Level 1 with level 1 and view-15.
        Ac.Deliver(1, Button(button));
        Engine.Run(0.6f);
        Assert.Equal(scene, Scene);
        Assert.Equal(group, LevelSelectManager.levelGroup);
        Assert.Equal(button == "start" ? 1 : level, LevelSelectManager.currentLevel);
        // View and marker are set by the level selector, so only that destination checks them
        // after one more frame.
        if (scene != "LevelSelector") return;
        Engine.Frame();
        Assert.Equal(group, View(1));
        Assert.Equal(marker, Marker);
    }

    [Fact]
    public void SavedLevelsComeBackToTheMenu()
    {
        Scenes.Register();
        Engine.LoadFirstScene();
        Ac.BecomeReady("code");
        Ac.Connect(1);
        Ac.Connect(2);
        Engine.Run(0.2f);
        Assert.Equal("view-2", View(1));
        SceneManager.LoadScene("Level 1");
        Engine.Run(0.2f);
        var level = UnityEngine.Object.FindObjectOfType<SwitchManager>();
        // What the level stores comes back into LevelSelectManager when the cover loads, and both
        // phones get view-18.
        level.StoreData(4);
        level.StoreTutorialData(2);
        SceneManager.LoadScene("Cover");
        Engine.Run(0.2f);
        Assert.Equal(4, LevelSelectManager.currentLevel);
        Assert.Equal(2, LevelSelectManager.tutorialLevel);
        Assert.Equal("view-18", View(1));
        Assert.Equal("view-18", View(2));
        Assert.Equal("2", (string)Last(2)["player"]);
    }

    [Fact]
    public void Outro_PhoneSkipSendsView18AndGoesBackToTheCover()
    {
        Boot(2, ("Cover", Empty), ("Outro", Scenes.Ending));
        SceneManager.LoadScene("Outro");
        Engine.Run(0.3f);
        Assert.Equal("view-3", View(2));
        // Phone 3 never connected, so its skip changes nothing; phone 2's skip sends view-18 and
        // the Cover loads with Song01 back.
        Ac.Deliver(3, Button("skip"));
        Assert.Equal("view-3", View(2));
        Ac.Deliver(2, Button("skip"));
        Assert.Equal("view-18", View(1));
        Engine.Run(0.6f);
        Assert.Equal("Cover", Scene);
        Assert.Equal("view-18", View(2));
        Assert.Equal("2", (string)Last(2)["player"]);
        Engine.Run(1f);
        Assert.Equal("Song01", Jukebox.clip.name);
    }

    [Fact]
    public void Intro_AnyKeySkips()
    {
        LevelSelectManager.currentLevel = 4;
        Boot(0, ("Intro", Scenes.Intro), ("Cutscene", Empty), ("Level 1", Empty));
        Engine.Run(0.2f);
        // With no phones, any key skips the intro to Level 1 and progress is reset to 1.
        Engine.PressKey("space");
        Engine.Run(0.6f);
        Assert.Equal("Level 1", Scene);
        Assert.Equal(1, LevelSelectManager.currentLevel);
    }

    [Theory]
    [InlineData("Intro")]
    [InlineData("Hero")]
    [InlineData("LevelSelector")]
    [InlineData("Level 1")]
    public void ASceneStart_LeavesAPhoneInItsSlotWhenAnEarlierOneIsFree(string scene)
    {
        Boot(2, ("Cover", Scenes.Cover), ("Intro", Scenes.Intro), ("Hero", Scenes.Hero), ("LevelSelector", Scenes.LevelSelector), ("Level 1", Scenes.Level));
        Engine.Run(0.2f);
        // Phone 1 leaves before the load; the scene's start keeps phone 2 in slot two instead of
        // moving it up to slot one.
        Ac.Disconnect(1);
        SceneManager.LoadScene(scene);
        Engine.Run(0.2f);
        Assert.Equal(new[] { -1, 2 }, new[] { MainMenu.playerOne, MainMenu.playerTwo });
        Assert.Equal("2", (string)Last(2)["player"]);
    }

    [Fact]
    public void HeroSlots_FourSeatedFifthSpectatorLeaverReplacedOrCleared()
    {
        Boot(4, ("Hero", Scenes.Hero), ("Cover", Empty));
        Engine.Run(0.2f);
        // The fifth phone is a spectator with view-7; the skip with four seated sends fourPlayers
        // true and leaves the spectator's view alone.
        Ac.Connect(5);
        Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { MainMenu.playerOne, MainMenu.playerTwo, MainMenu.playerThree, MainMenu.playerFour });
        Assert.Equal("4", (string)Last(4)["player"]);
        Assert.Equal("True", (string)Last(5)["spectator"]);
        Assert.Equal("view-7", View(5));
        Ac.Deliver(1, Button("skip"));
        Assert.True((bool)Last(1)["fourPlayers"]);
        Assert.Equal("view-7", View(5));
        // Phone 5 takes slot two and is told it is player 2; with no spare left, slot three
        // becomes −1.
        Ac.Disconnect(2);
        Assert.Equal(5, MainMenu.playerTwo);
        Assert.Equal("2", (string)Last(5)["player"]);
        Ac.Disconnect(3);
        Assert.Equal(-1, MainMenu.playerThree);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Premium_GoesToLevel21(bool boughtOnTheHeroScreen)
    {
        Boot(1, ("Hero", Scenes.Hero), ("Cover", Empty), ("Level 21", Empty));
        // Premium arriving before the Hero screen starts is handled by the skip; arriving while it
        // is shown is handled at once; both send view-0 and load Level 21.
        if (!boughtOnTheHeroScreen) Ac.MarkPremium(1);
        Engine.Run(0.2f);
        if (boughtOnTheHeroScreen) Ac.MarkPremium(1);
        else Ac.Deliver(1, Button("skip"));
        Assert.Equal("view-0", View(1));
        Engine.Run(0.6f);
        Assert.Equal("Level 21", Scene);
    }

    [Fact]
    public void LockedLevelAndUnpaidLevel21_AreRefused()
    {
        LevelSelectManager.currentLevel = 3;
        Boot(1, ("LevelSelector", Scenes.LevelSelector), ("Level 5", Empty), ("Level 21", Empty));
        Engine.Run(0.2f);
        int states = Ac.customDeviceStates.Count;
        // Level 5 is above the current 3, so the button sends no new state at all.
        Ac.Deliver(1, Button("level5"));
        Assert.Equal(states, Ac.customDeviceStates.Count);
        // Level 21 without premium offers premium and sends view-3; the selector stays and no view
        // waits for a level.
        Ac.Deliver(1, Button("level21"));
        Assert.True((bool)Ac.SentTo(1).Last()["premium"]);
        Assert.Equal("view-3", View(1));
        Engine.Run(0.6f);
        Assert.Equal("LevelSelector", Scene);
        Assert.Null(SwitchManager.setView);
    }

    [Fact]
    public void BackAndForward_StopAtView4AndView6_SkipKeepsAWorld()
    {
        Boot(1, ("LevelSelector", Scenes.LevelSelector));
        Engine.Run(0.2f);
        Assert.Equal("view-15", View(1));
        // Back stops at view-4 and forward at view-6; skip from view-15 enters view-4 with no
        // marker, and skip inside a world keeps it.
        var steps = new[]
        {
            ("skip", "view-4", null), ("back", "view-4", null), ("fwd", "view-5", "LocationRed"),
            ("fwd", "view-6", "LocationGreen"), ("fwd", "view-6", "LocationGreen"), ("skip", "view-6", "LocationGreen"),
            ("back", "view-5", "LocationRed"), ("back", "view-4", "LocationYellow"),
        };
        foreach (var (button, view, marker) in steps)
        {
            Ac.Deliver(1, Button(button));
            Assert.Equal(view, View(1));
            Assert.Equal(view, LevelSelectManager.levelGroup);
            Assert.Equal(marker, Marker);
        }
    }

    [Theory]
    [InlineData(1, "Tutorial 01 Jump")]
    [InlineData(3, "Tutorial 03 Push")]
    public void Tutorial_SceneChosenByProgress(int tutorial, string scene)
    {
        // The tutorial progress picks the scene: 1 gives "Tutorial 01 Jump", 3 gives "Tutorial 03
        // Push".
        LevelSelectManager.tutorialLevel = tutorial;
        Boot(1, ("LevelSelector", Scenes.LevelSelector), ("Tutorial 01 Jump", Empty), ("Tutorial 03 Push", Empty));
        Engine.Run(0.2f);
        Ac.Deliver(1, Button("tutorial"));
        Assert.Equal("view-7", View(1));
        Assert.Equal("view-0", SwitchManager.setView);
        Engine.Run(0.6f);
        Assert.Equal(scene, Scene);
    }

    [Fact]
    public void AdShowMutesAndAdCompleteRestoresVolumes()
    {
        Boot(1, ("LevelSelector", Scenes.LevelSelector));
        Engine.Run(0.2f);
        float music = -1, sound = -1;
        Ac.onAdShow += () => { music = AudioCheck.VolumeMusic; sound = AudioCheck.VolumeSound; };
        // Volumes at 0.5 before the ad come back as 1 after it, not as 0.5.
        AudioCheck.VolumeMusic = AudioCheck.VolumeSound = 0.5f;
        Ac.ShowAd();
        Assert.Equal((0f, 0f), (music, sound));
        Assert.Equal(1f, AudioCheck.VolumeMusic);
        Assert.Equal(1f, AudioCheck.VolumeSound);
    }
}
