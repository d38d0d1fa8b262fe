/*
 * Checks small utility components and Cinemachine helpers, each in a scene built through Play,
 * which loads the scene and runs a single frame so the components' startup work is done before the
 * asserts. Some checks touch objects directly afterwards; the grid check also captures
 * Console.Error to read the message a camera without a material produces.
 */
using System.IO;
using System.Reflection;
using Cinemachine;
using Cinemachine.Timeline;
using Cinemachine.Utility;
using UnityEngine;
using UnityEngine.Playables;
using Xunit;

public class UtilityTests : GameTest
{
    static void Play(System.Action build)
    {
        Engine.AddScene("Level 1", build);
        Engine.LoadFirstScene();
        Engine.Frame();
    }

    static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Passes when the two vectors are within 1e-3 of each other; on failure the message lists
        // both vectors' components.
        Assert.True((expected - actual).magnitude < 1e-3f, "expected " + expected.x + "," + expected.y + "," + expected.z
            + " got " + actual.x + "," + actual.y + "," + actual.z);
    }

    [Fact]
    public void Tiling_FillsTheParentsWidthWithCentredTiles()
    {
        Transform tiles = null, dragged = null;
        var material = new Material();
        // Builds a platform scaled to the given width, with a TiledObject child holding one tile
        // that uses the shared material.
        Transform Tiles(float width)
        {
            var platform = new GameObject("Platform");
            platform.transform.localScale = new Vector3(width, 1, 1);
            var tiled = new GameObject("Tiles");
            tiled.transform.SetParent(platform.transform, false);
            tiled.AddComponent<TiledObject>().activeOnPlaying = true;
            var tile = new GameObject("Tile");
            tile.transform.SetParent(tiled.transform, false);
            tile.AddComponent<SpriteRenderer>().material = material;
            return tiled.transform;
        }
        Play(() =>
        {
            tiles = Tiles(3);
            dragged = Tiles(2.5f); // a fractional width leaves the tiles as they are
        });

        Assert.Equal(1, dragged.childCount);
        // A width of 3 yields three tiles.
        Assert.Equal(3, tiles.childCount);
        for (int i = 0; i < 3; i++)
        {
            Transform t = tiles.GetChild(i);
            // Each tile is a third of the local width and centred: child 0 at 1/3, child 1 at 0,
            // child 2 at -1/3.
            AssertNear(new Vector3((1 - i) / 3f, 0, 0), t.localPosition);
            Assert.Equal(1 / 3f, t.localScale.x, 4);
            // Every copy keeps the same material instance.
            Assert.Same(material, t.GetComponent<SpriteRenderer>().material);
        }
    }

    [Fact]
    public void PlatformOffset_MovesOnlyOnItsPlatformAndThenLeaves()
    {
        GameObject here = null, elsewhere = null;
        Play(() =>
        {
            here = Offset("Here", RuntimePlatform.LinuxPlayer);
            elsewhere = Offset("Elsewhere", RuntimePlatform.Android);
        });

        // The Linux player offset is applied, (1, 2, 0), and its component removed; the Android
        // one leaves the object at the origin with the component still there.
        AssertNear(new Vector3(1, 2, 0), here.transform.position);
        Assert.Null(here.GetComponent<MoveOnPlatform>());
        AssertNear(Vector3.zero, elsewhere.transform.position);
        Assert.NotNull(elsewhere.GetComponent<MoveOnPlatform>());
    }

    static GameObject Offset(string name, RuntimePlatform platform)
    {
        var go = new GameObject(name);
        var offset = go.AddComponent<MoveOnPlatform>();
        // Serialized private fields, as the scene file sets them.
        typeof(MoveOnPlatform).GetField("moveAmount", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(offset, new Vector3(1, 2, 0));
        typeof(MoveOnPlatform).GetField("thePlatform", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(offset, platform);
        return go;
    }

    [Fact]
    public void RandomAnimatorOffset_GivesEachAnimatorItsOwnPhase()
    {
        Animator a = null, b = null;
        Play(() =>
        {
            a = new GameObject("A").AddComponent<Animator>();
            a.gameObject.AddComponent<RandomOffset>();
            b = new GameObject("B").AddComponent<Animator>();
            b.gameObject.AddComponent<RandomOffset>();
        });

        // Each animator gets its own randomOffset parameter, in the range 0 to 1 and differing
        // between the two.
        float offsetA = a.GetFloat("randomOffset"), offsetB = b.GetFloat("randomOffset");
        Assert.InRange(offsetA, 0f, 1f);
        Assert.InRange(offsetB, 0f, 1f);
        Assert.NotEqual(offsetA, offsetB);
    }

    [Fact]
    public void TestGizmo_PlacesAndScalesTheMarker()
    {
        GameObject gizmo = null;
        Play(() => gizmo = new GameObject("TestGizmo").AddComponent<TestGizmo>().gameObject);

        // The static setters move the gizmo instance straight away, with no frame run between
        // setting and checking.
        TestGizmo.Position = new Vector3(3, 4, 0);
        TestGizmo.Scale = new Vector3(2, 2, 1);

        AssertNear(new Vector3(3, 4, 0), gizmo.transform.position);
        AssertNear(new Vector3(2, 2, 1), gizmo.transform.localScale);
    }

    [Fact]
    public void EditorGrid_AsksForAMaterialAndDrawsNothingInPlay()
    {
        var errors = new StringWriter();
        TextWriter console = System.Console.Error;
        // Console.Error is redirected so the grid's output can be read, and the finally block puts
        // it back.
        System.Console.SetError(errors);
        string withMaterial, bare;
        try
        {
            Play(() =>
            {
                var camera = new GameObject("Camera");
                camera.AddComponent<Camera>();
                camera.AddComponent<DisplayGrid>().mat = new Material();
            });
            withMaterial = errors.ToString();
            var bareCamera = new GameObject("Camera 2");
            bareCamera.AddComponent<Camera>();
            bareCamera.AddComponent<DisplayGrid>();
            // The second camera is added after the scene loaded, so one frame is run for it to
            // report.
            Engine.Frame();
            bare = errors.ToString();
        }
        finally { System.Console.SetError(console); }

        Assert.Equal("", withMaterial);
        Assert.Equal("Please Assign a material on the inspector", bare.Trim());
    }

    [Fact]
    public void CameraMaths_TurnsTheShortWayAndAimsAtTheTarget()
    {
        // From 10 to 280 degrees the short way crosses 0, a turn of -90 degrees, so halfway is
        // 325.
        Quaternion halfway = UnityQuaternionExtensions.SlerpWithReferenceUp(
            Quaternion.Euler(0, 10, 0), Quaternion.Euler(0, 280, 0), 0.5f, Vector3.up);
        AssertNear(Quaternion.Euler(0, 325, 0) * Vector3.forward, halfway * Vector3.forward);

        Quaternion camera = Quaternion.Euler(10, 30, 0);
        Vector3 toTarget = new Vector3(1, 0.5f, -2).normalized;
        // Applying the returned turn to the camera points it along toTarget; a zero target
        // direction gives a zero turn.
        Vector2 turn = camera.GetCameraRotationToTarget(toTarget, Vector3.up);
        AssertNear(toTarget, camera.ApplyCameraRotation(turn, Vector3.up) * Vector3.forward);
        Assert.Equal(Vector2.zero, camera.GetCameraRotationToTarget(Vector3.zero, Vector3.up));

        // Inflating by (1, 2) grows each side, so xMin goes to -1, width to 12 and height to 8.
        Rect inflated = new Rect(0, 0, 10, 4).Inflated(new Vector2(1, 2));
        Assert.Equal(new[] { -1f, -2f, 12f, 8f }, new[] { inflated.xMin, inflated.yMin, inflated.width, inflated.height });
    }

    [Fact]
    public void CinemachineTrack_NamesClipsAfterTheirCamerasAndMixesEveryClip()
    {
        CinemachineVirtualCameraBase vcam = null;
        Play(() => vcam = new GameObject("CM Door").AddComponent<CinemachineVirtualCameraBase>());
        var track = new CinemachineTrack();
        var bound = track.CreateClip<CinemachineShot>();
        ((CinemachineShot)bound.asset).VirtualCamera.defaultValue = vcam;
        var unbound = track.CreateClip<CinemachineShot>();
        unbound.displayName = "Shot 2";

        // The mixer gets one input per clip, 2 here.
        Playable mixer = track.CreateTrackMixer(new PlayableGraph(), null, 2);

        // A clip with a bound camera takes the camera's name, while an unbound clip keeps the name
        // set on it.
        Assert.Equal("CM Door", bound.displayName);
        Assert.Equal("Shot 2", unbound.displayName);
        Assert.Equal(2, mixer.GetInputCount());
    }
}
