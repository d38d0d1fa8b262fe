/*
 * Plays an intro or outro timeline and then fades to the next scene. It also keeps AirConsole
 * phones assigned to the four player slots held as static fields on MainMenu. Start subscribes the
 * connect, message and disconnect handlers, fades in through a CanvasFade instance, schedules the
 * timeline and music, and after 0.1 s gives slots to controllers already connected. Update ends
 * the scene once, when under 0.7 s of timeline remains, when OnMessage has stored a phone skip, or
 * on any key outside WebGL. Slots left by a departing phone are refilled from unassigned
 * controllers, and OnDestroy removes the handlers.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using NDream.AirConsole;

[AddComponentMenu("System/Intro Outro Manager")]
public class IntroOutroManager : MonoBehaviour {
    /// <summary>
    /// Director on this same object, fetched in Start; Update compares its duration and time to
    /// detect the end of the timeline.
    /// </summary>
    private PlayableDirector pD;
    /// <summary>
    /// Set when the exit starts and tested first by both blocks in Update, so the fade, music
    /// change and phone views happen only once even if both conditions hold in one frame.
    /// </summary>
    private bool animationComplete;

    public bool isOutro; //Determines if this plays the outro rather than the intro
    /// <summary>
    /// Seconds before PlaySound runs; delayVideo is the wait before PlayNow and also feeds the
    /// fade-in length.
    /// </summary>
    public float delaySound = 0.1f;
    public float delayVideo = 0.1f;

    //Button command to skip intro / outro
    private string buttonCommand;

    // Use this for initialization
    void Start () {
        // Handlers are added only when an AirConsole instance exists; OnDestroy removes the same
        // three.
        if (AirConsole.instance != null) {
            AirConsole.instance.onConnect += OnConnect;
            AirConsole.instance.onMessage += OnMessage;
            AirConsole.instance.onDisconnect += OnDisconnect;
        }

        pD = GetComponent<PlayableDirector>();
        GameObject fadeOut = (GameObject)Instantiate(Resources.Load("CanvasFade"));
        // FadingIn becomes delayVideo plus one second, which is 1.1 with the default 0.1.
        fadeOut.GetComponent<TransitionManager>().FadingIn = delayVideo + 1.0f;

        // Both methods are called by name through Invoke, so renaming PlayNow or PlaySound means
        // changing these strings too.
        Invoke("PlayNow", delayVideo);
        Invoke("PlaySound", delaySound);

        // After a 0.1 s wait, controllers already connected go through OnConnect, so they hold
        // slots without needing a new connect event.
        StartCoroutine(SetPlayers(0.1f));

        // If the plugin is not ready or no controller is present, SetPlayersView sends nothing.
        SetPlayersView("view-3");
    }

    void PlayNow ()
    {
        pD.Play();
    }

    void PlaySound ()
    {
        if (GameObject.Find("Jukebox"))
        {
            if (isOutro)
            {
                GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Ending", 1.0f);
            }
            else
            {
                GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Intro", 1.0f);
            }
        }
    }

	// Update is called once per frame
	void Update () {
        //Handles end of animation
        if ((pD.duration - pD.time) < 0.7f || buttonCommand == "skip")
        {
            // Reacts to the timeline nearing its end (under 0.7 s left, in seconds) or to a skip
            // stored by OnMessage, on every platform.
            if (!animationComplete)
            {
                animationComplete = true;

                string customState = "view-7";
                // The intro moves two build indices ahead: from build index 3 the fade targets
                // scene 5. The outro overrides this with scene 1 and sends view-18 instead of
                // view-7.
                int sceneIndex = SceneUtility.GetBuildIndexByScenePath(SceneManager.GetActiveScene().path) + 2;

                if (isOutro)
                {
                    //Sets jukebox parameters
                    if (GameObject.Find("Jukebox"))
                    {
                        GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Song01", 1.0f);
                    }

                    sceneIndex = 1;
                    customState = "view-18";
                }
                else
                {
                    if (GameObject.Find("Jukebox"))
                    {
                        GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("World01", 1.0f);
                    }

                    // Leaving the intro resets the shared level counters on LevelSelectManager to
                    // 1 before the next scene loads.
                    LevelSelectManager.currentLevel = 1;
                    LevelSelectManager.tutorialLevel = 1;
                }

                //Sends view to phone
                SetPlayersView(customState);

                // FadeOut receives the chosen scene index and a 0.5 argument.
                GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, sceneIndex, 0.5f);
            }
        }

        
        //Handles key input for skipping
        if ((pD.duration - pD.time) < 0.7f || Input.anyKeyDown)
        {
            // Repeats the same exit for keyboard or mouse input, but never on WebGL, where only
            // the timeline end or a phone skip closes the scene.
            if (!animationComplete && Application.platform != RuntimePlatform.WebGLPlayer)
            {
                animationComplete = true;

                int sceneIndex = SceneUtility.GetBuildIndexByScenePath(SceneManager.GetActiveScene().path) + 2;

                if (isOutro)
                {
                    sceneIndex = 1;
                }
                else
                {
                    LevelSelectManager.currentLevel = 1;
                    LevelSelectManager.tutorialLevel = 1;
                }

                GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, sceneIndex, 0.5f);
                // Here the phone view is sent after FadeOut, while the first block sends it
                // before.
                SetPlayersView(isOutro ? "view-18" : "view-7");

                if (GameObject.Find("Jukebox"))
                {
                    GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect(isOutro ? "Song01" : "World01", 1.0f);
                }
            }
        }
    }

    /// <summary>
    /// Worked case: playerOne holds device 5 and the other slots are -1. Device 7 connects and
    /// fails the first test because slot one holds another id. It passes the second test, so
    /// playerTwo becomes 7 and its phone gets player 2 with view-3. The id checks inside each
    /// empty-slot test stop a device already holding a later slot from also taking an earlier empty
    /// one. With all four slots held by other devices, the device becomes a spectator with view-7.
    /// </summary>
    void OnConnect(int device_id = 0)
    {
        // If this component has been destroyed, the handler unregisters itself and returns, so no
        // slot is touched.
        if (this == null)
        {
            AirConsole.instance.onConnect -= OnConnect;
            return;
        }

        AirConsole.instance.SetActivePlayers(-1);
        // A device keeps the slot it already holds, or else fills the first slot that is empty (-1).
        // Calling this again for the same device does not take a second one.
        if ((MainMenu.playerOne < 0 && device_id != MainMenu.playerTwo && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerOne == device_id)
        {
            MainMenu.playerOne = device_id;
            var assignPlayerState = new { device = device_id, player = "1", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(assignPlayerState);
        }
        else if ((MainMenu.playerTwo < 0 && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerTwo == device_id)
        {
            MainMenu.playerTwo = device_id;
            var assignPlayerState = new { device = device_id, player = "2", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(assignPlayerState);
        }
        else if ((MainMenu.playerThree < 0 && device_id != MainMenu.playerFour) || MainMenu.playerThree == device_id)
        {
            MainMenu.playerThree = device_id;
            var assignPlayerState = new { device = device_id, player = "3", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(assignPlayerState);
        }
        else if (MainMenu.playerFour < 0 || MainMenu.playerFour == device_id)
        {
            MainMenu.playerFour = device_id;
            var assignPlayerState = new { device = device_id, player = "4", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(assignPlayerState);
        }
        else
        {
            var assignPlayerState = new { device = device_id, spectator = "True", view = "view-7" };
            AirConsole.instance.SetCustomDeviceState(assignPlayerState);
        }
    }

    /// <summary>
    /// Only a departing slot holder is handled; a spectator leaving changes nothing. The slot goes
    /// to the first controller id from GetControllerDeviceIds that holds no other slot and is not
    /// the departing device. OnConnect then keeps that device in the slot it now matches, and
    /// player state with view-3 is sent. With no such controller the slot is set to -1.
    /// </summary>
    void OnDisconnect(int device_id)
    {
        if (this == null)
        {
            AirConsole.instance.onDisconnect -= OnDisconnect;
            return;
        }

        if (device_id == MainMenu.playerOne)
        {
            foreach (int device in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device != MainMenu.playerTwo && device != MainMenu.playerThree && device != MainMenu.playerFour && device != device_id)
                {
                    MainMenu.playerOne = device;
                    this.OnConnect(device);

                    var assignPlayerState = new { device = device, player = "1", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);

                    return;
                }
            }

            // No spare controller was found, so slot one stays empty until the next connect fills
            // it.
            MainMenu.playerOne = -1;
        }
        else if (device_id == MainMenu.playerTwo)
        {
            foreach (int device in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device != MainMenu.playerOne && device != MainMenu.playerThree && device != MainMenu.playerFour && device != device_id)
                {
                    MainMenu.playerTwo = device;
                    this.OnConnect(device);

                    var assignPlayerState = new { device = device, player = "2", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);

                    return;
                }
            }

            MainMenu.playerTwo = -1;
        }
        else if (device_id == MainMenu.playerThree)
        {
            foreach (int device in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device != MainMenu.playerOne && device != MainMenu.playerTwo && device != MainMenu.playerFour && device != device_id)
                {
                    MainMenu.playerThree = device;
                    this.OnConnect(device);

                    var assignPlayerState = new { device = device, player = "3", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);

                    return;
                }
            }

            MainMenu.playerThree = -1;
        }
        else if (device_id == MainMenu.playerFour)
        {
            foreach (int device in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device != MainMenu.playerOne && device != MainMenu.playerTwo && device != MainMenu.playerThree && device != device_id)
                {
                    MainMenu.playerFour = device;
                    this.OnConnect(device);

                    var assignPlayerState = new { device = device, player = "4", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);

                    return;
                }
            }

            MainMenu.playerFour = -1;
        }
    }

    void OnDestroy()
    {
        if (AirConsole.instance != null)
        {
            AirConsole.instance.onConnect -= OnConnect;
            AirConsole.instance.onMessage -= OnMessage;
            AirConsole.instance.onDisconnect -= OnDisconnect;
        }
    }

    /// <summary>
    /// After waiting time seconds, runs each connected controller through OnConnect; does nothing
    /// if the plugin is not ready or no controller is present.
    /// </summary>
    IEnumerator SetPlayers (float time)
    {
        yield return new WaitForSeconds(time);

        if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady() && AirConsole.instance.GetControllerDeviceIds().Count > 0)
        {
            foreach(int device in AirConsole.instance.GetControllerDeviceIds())
            {
                OnConnect(device);
            }
        }
    }

    /// <summary>
    /// Each slot holder gets its player number with viewName. Any device outside the four slots
    /// gets the spectator state and view-7 whatever viewName is.
    /// </summary>
    public void SetPlayersView (string viewName)
    {
        if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady() && AirConsole.instance.GetControllerDeviceIds().Count > 0)
        {
            foreach (int device in AirConsole.instance.GetControllerDeviceIds())
            {
                if (MainMenu.playerOne == device)
                {
                    var assignPlayerState = new { device = device, player = "1", view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                }
                else if (MainMenu.playerTwo == device)
                {
                    var assignPlayerState = new { device = device, player = "2", view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                }
                else if (MainMenu.playerThree == device)
                {
                    var assignPlayerState = new { device = device, player = "3", view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                }
                else if (MainMenu.playerFour == device)
                {
                    var assignPlayerState = new { device = device, player = "4", view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                }
                else
                {
                    var assignPlayerState = new { device = device, spectator = "True", view = "view-7" };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                }
            }
        }
    }

    /// <summary>
    /// Messages from devices outside the slots are only logged. From a slot holder, the button
    /// field inside data is read. On skip, unless the left mouse button went down this frame, the
    /// command is stored for Update to act on. Each of the four slot ids is then sent its player
    /// number, the current level, and view-18 for the outro or view-7 for the intro.
    /// </summary>
    void OnMessage(int device_id, JToken data)
    {
        if (device_id != MainMenu.playerOne && device_id != MainMenu.playerTwo && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour)
        {
            Debug.Log("Spectator action: " + device_id);
        }
        else if (device_id != -1 && data != null && data["data"] != null)
        {
            string command = (string)data["data"]["button"];

            if (device_id == MainMenu.playerOne || device_id == MainMenu.playerTwo || device_id == MainMenu.playerThree || device_id == MainMenu.playerFour)
            {
                if (command == "skip" && !Input.GetMouseButtonDown(0))
                {
                    string viewName = "view-7";

                    if (isOutro)
                    {
                        viewName = "view-18";
                    }

                    buttonCommand = command;

                    var assignPlayerState = new { device = MainMenu.playerOne, player = "1", level = LevelSelectManager.currentLevel, view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                    assignPlayerState = new { device = MainMenu.playerTwo, player = "2", level = LevelSelectManager.currentLevel, view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                    assignPlayerState = new { device = MainMenu.playerThree, player = "3", level = LevelSelectManager.currentLevel, view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                    assignPlayerState = new { device = MainMenu.playerFour, player = "4", level = LevelSelectManager.currentLevel, view = viewName };
                    AirConsole.instance.SetCustomDeviceState(assignPlayerState);
                }
            }
        }
    }
}
