using NDream.AirConsole;
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// Builds the scenes of the build from the project's components, as the scene files would hold them.
/// </summary>
public static class Scenes
{
    public static readonly Color[] PlayerColors =
    {
        new Color(1, 1, 1, 1), new Color(1, 0, 0, 1), new Color(0, 0, 1, 1), new Color(0, 1, 0, 1), new Color(1, 1, 0, 1)
    };

    /// <summary>Registers the build in order, so every index the scripts compute lands on a screen:
    /// the cover's start goes to the Intro, the intro two scenes on to the first tutorial.</summary>
    public static void Register()
    {
        Engine.AddScene("Preload", Preload);
        Engine.AddScene("Cover", Cover);
        Engine.AddScene("Intro", Intro);
        Engine.AddScene("Ending", Ending);
        foreach (string name in new[] { "Tutorial 01 Jump", "Tutorial 02 Bridge", "Tutorial 03 Push", "Tutorial 04 Heavy", "Level 1", "Level 20" })
            Engine.AddScene(name, Level);
        Engine.AddScene("LevelSelector", LevelSelector);
        Engine.AddScene("Hero", Hero);
    }

    /// <summary>Boot scene; ChangeGameManager sits on the AirConsole object, kept for the whole session.</summary>
    public static void Preload()
    {
        new GameObject("Preload").AddComponent<Preload>();
        Music();
        var airConsole = new GameObject("AirConsole");
        airConsole.AddComponent<AirConsole>();
        airConsole.AddComponent<ChangeGameManager>();
        Object.DontDestroyOnLoad(airConsole);
    }

    /// <summary>The music object; AudioSynch names it Jukebox (under that name already it would find itself and leave).</summary>
    public static GameObject Music()
    {
        var music = new GameObject("Music");
        music.AddComponent<AudioSource>();
        music.AddComponent<AudioCheck>().isMusic = true;
        music.AddComponent<AudioSynch>();
        music.AddComponent<SongTransition>();
        return music;
    }

    public static void Cover()
    {
        new GameObject("Main Menu").AddComponent<MainMenu>();
    }

    public static void Intro() { Timeline(false); }

    public static void Ending() { Timeline(true); }

    /// <summary>A two-second timeline played by IntroOutroManager.</summary>
    static void Timeline(bool outro)
    {
        var go = new GameObject("Timeline");
        go.AddComponent<PlayableDirector>().duration = 2;
        go.AddComponent<IntroOutroManager>().isOutro = outro;
    }

    public static void LevelSelector()
    {
        foreach (string n in new[] { "LocationYellow", "LocationRed", "LocationGreen" }) new GameObject(n);
        new GameObject("Level Select").AddComponent<LevelSelectManager>().youAreHere = new GameObject("You Are Here").transform;
    }

    public static void Hero()
    {
        new GameObject("Hero").AddComponent<HeroManager>();
    }

    /// <summary>Every tutorial and level: two characters on a floor walk right into the door.</summary>
    public static void Level()
    {
        LevelCamera();
        for (int x = -1; x <= 9; x++) Block(x, 0);
        // Characters stand under a parent: climbing onto one reads the parent of what is climbed.
        var characters = new GameObject("Characters").transform;
        Character("Player 1", 1, 1).transform.SetParent(characters);
        Character("Player 2", 2, 1).transform.SetParent(characters);
        Door(6, 1);
        new GameObject("Exit Manager").AddComponent<ExitManager>();
    }

    public static GameObject LevelCamera()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<SwitchManager>();
        camera.AddComponent<UnityStandardAssets.ImageEffects.Antialiasing>();
        return camera;
    }

    /// <summary>A ground block: its child "Surface" is what characters stand on.</summary>
    public static GameObject Block(float x, float y)
    {
        var block = new GameObject("Block");
        block.transform.position = new Vector3(x, y, 0);
        var surface = Child(block, "Surface");
        surface.tag = "Surface";
        surface.AddComponent<BoxCollider2D>();
        return block;
    }

    /// <summary>A character: four morph bodies under "Body", each with an outlined mesh, and a shadow.</summary>
    public static PlayerMovement Character(string name, float x, float y)
    {
        var go = new GameObject(name) { tag = "Player", layer = LayerMask.NameToLayer("Player") };
        go.transform.position = new Vector3(x, y, 0);
        var collider = go.AddComponent<BoxCollider2D>();
        // Shorter than a cell: the probe just over the head must find nothing of its own.
        collider.size = new Vector2(0.8f, 0.7f);
        var body = Child(go, "Body");
        var movement = go.AddComponent<PlayerMovement>();
        var input = go.AddComponent<PlayerInput>();
        var transformation = go.AddComponent<Transformation>();
        go.AddComponent<ShadowSystem>();
        movement.body = body.transform;
        movement.bodyCollider = collider;
        input.colors = (Color[])PlayerColors.Clone();
        var bodies = new GameObject[4];
        string[] names = { "Jump", "Weight", "Bridge", "Push" };
        for (int i = 0; i < 4; i++)
        {
            bodies[i] = Child(body, names[i]);
            bodies[i].AddComponent<Animator>();
            Child(bodies[i], "Bone001");
            var outline = Child(bodies[i], "Outline");
            input.outlines[i] = outline.AddComponent<cakeslice.Outline>();
            outline.AddComponent<SkinnedMeshRenderer>().materials = new[] { new Material(), new Material() };
        }
        movement.jumpAnimator = bodies[0].GetComponent<Animator>();
        movement.weightAnimator = bodies[1].GetComponent<Animator>();
        movement.bridgeAnimator = bodies[2].GetComponent<Animator>();
        movement.pushAnimator = bodies[3].GetComponent<Animator>();
        transformation.morphBody = new Transformation.MorphBodies { jump = bodies[0], weight = bodies[1], bridge = bodies[2], push = bodies[3] };
        var shadow = Child(go, "ShadowSprite");
        shadow.transform.localPosition = new Vector3(0, -0.5f, 0);
        shadow.AddComponent<SpriteRenderer>().color = new Color(1, 1, 1, 0.5f);
        return movement;
    }

    /// <summary>The exit door with a free marker per player, DoorMarker/CM1..CM4.</summary>
    public static DoorSlotManager Door(float x, float y)
    {
        var door = new GameObject("Door") { tag = "Door" };
        door.transform.position = new Vector3(x, y, 0);
        // The lower half of its cell: the probe over a Jump character's head must not take it for a block.
        var collider = door.AddComponent<BoxCollider2D>();
        collider.size = new Vector2(1, 0.5f);
        collider.offset = new Vector2(0, -0.25f);
        var slots = door.AddComponent<DoorSlotManager>();
        slots.allColors = (Color[])PlayerColors.Clone();
        var markers = Child(door, "DoorMarker");
        for (int i = 1; i <= 4; i++)
            Child(markers, "CM" + i).AddComponent<SpriteRenderer>().color = new Color(1, 1, 1, 0);
        return slots;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
