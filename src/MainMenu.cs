/*
 * Seats up to four AirConsole controllers as players, tells each controller which view to show,
 * loads the seated players' saved progress, and starts the game or opens the level selector when a
 * player presses start or continue. Start hooks the AirConsole events and schedules several
 * delayed SetPlayers passes that fill empty slots from controllers already connected, while
 * OnConnect and OnDisconnect keep the slots current as devices come and go. Every change of seats
 * re-requests persistent data for all seated players, and OnPersistentDataLoaded turns the highest
 * saved level and tutorial value into the shared LevelSelectManager fields and the view sent to
 * controllers. OnMessage only records the pressed button; Update acts on it once, guarded by the
 * starting flag, and triggers the fade to the next scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;

[AddComponentMenu("Goroons/Main Menu")]
public class MainMenu : MonoBehaviour
{
    /// <summary>
    /// Player slots hold AirConsole device ids, with -1 meaning the slot is empty. Being static,
    /// they are not reset when a new MainMenu component is created, so earlier seat assignments
    /// carry over into a later visit to this scene.
    /// </summary>
    public static int playerOne = -1, playerTwo = -1, playerThree = -1, playerFour = -1;

    /// <summary>
    /// Written by OnMessage and polled by Update every frame; it is never cleared, so the starting
    /// flag is what keeps Update from acting on the same command twice.
    /// </summary>
    private string buttonCommand;
    /// <summary>
    /// Turns true once a scene transition has been requested, so later frames do not call FadeOut
    /// again for the recorded button command.
    /// </summary>
    private bool starting = false;
    /// <summary>
    /// Highest saved level among the seated players; stays -1 until persistent data arrives, after
    /// which it is at least 1.
    /// </summary>
    private int playerSavedLevel = -1;
    /// <summary>
    /// View name sent to seated controllers. OnPersistentDataLoaded sets it to view-2 or view-18,
    /// OnMessage sets it to view-7, and newly seated devices are sent whatever value it holds at
    /// that moment.
    /// </summary>
    private string currentView = "view-2";

    // Use this for initialization
    void Awake()
    {
        // Loads the CanvasFade prefab from a Resources folder and instantiates it as this
        // component wakes, so a fade overlay exists in the menu scene.
        Instantiate(Resources.Load("CanvasFade"));
    }

    // Use this for initialization
    void Start()
    {
        // Without an AirConsole instance no handler is hooked and no seating pass is scheduled, so
        // the menu then responds only to the keyboard handling in Update.
        if (AirConsole.instance != null)
        {
            AirConsole.instance.onReady += OnReady;
            AirConsole.instance.onConnect += OnConnect;
            AirConsole.instance.onMessage += OnMessage;
            AirConsole.instance.onDisconnect += OnDisconnect;
            AirConsole.instance.onPersistentDataLoaded += OnPersistentDataLoaded;
            AirConsole.instance.onCustomDeviceStateChange += OnCustomDeviceStateChange;

            // Staggered seating passes run at 0.1, 3, 6, 9, 12 and 15 seconds. Each pass does
            // nothing while the plugin is not ready or no controller is connected, so the later
            // passes pick up controllers that were present before these handlers were registered
            // or before the plugin became ready.
            StartCoroutine(SetPlayers(0.1f));
            StartCoroutine(SetPlayers(3.0f));
            StartCoroutine(SetPlayers(6.0f));
            StartCoroutine(SetPlayers(9.0f));
            StartCoroutine(SetPlayers(12.0f));
            StartCoroutine(SetPlayers(15.0f));
        }
    }

    /// <summary>
    /// Runs one more seating pass a second after AirConsole reports it is ready.
    /// </summary>
    private void OnReady(string code)
    {
        StartCoroutine(SetPlayers(1f));
    }

    private void OnCustomDeviceStateChange(int device_id, JToken custom_data)
    {
    }

    private void OnConnect(int device_id)
    {
        AirConsole.instance.SetActivePlayers(-1);

        // Slots fill in order one to four. Example: with playerOne = 3 and the other slots -1,
        // device 5 connecting becomes playerTwo and is sent the current view.
        if (playerOne < 0)
        {
            playerOne = device_id;
            var vJSON = new
            {
                playerID = device_id,
                view = currentView,
            };
            AirConsole.instance.SetCustomDeviceState(vJSON);
        }
        else if (playerTwo < 0)
        {
            playerTwo = device_id;
            var vJSON = new
            {
                playerID = device_id,
                view = currentView,
            };
            AirConsole.instance.SetCustomDeviceState(vJSON);
        }
        else if (playerThree < 0)
        {
            playerThree = device_id;
            var vJSON = new
            {
                playerID = device_id,
                view = currentView,
            };
            AirConsole.instance.SetCustomDeviceState(vJSON);
        }
        else if (playerFour < 0)
        {
            playerFour = device_id;
            var vJSON = new
            {
                playerID = device_id,
                view = currentView,
            };
            AirConsole.instance.SetCustomDeviceState(vJSON);
        }
        else
        {
            // A fifth or later device gets no slot and is sent view-7 with controller "True"
            // instead.
            var vJSON = new
            {
                playerID = device_id,
                controller = "True",
                view = "view-7"
            };
            AirConsole.instance.SetCustomDeviceState(vJSON);
        }

        // Saved data is requested for every seated player rather than only the new one, so the
        // response covers the whole group and OnPersistentDataLoaded can take the maximum across
        // all of them.
        List<string> UIDs = new List<string>();
        if (playerOne != -1)
            UIDs.Add(AirConsole.instance.GetUID(playerOne));
        if (playerTwo != -1)
            UIDs.Add(AirConsole.instance.GetUID(playerTwo));
        if (playerThree != -1)
            UIDs.Add(AirConsole.instance.GetUID(playerThree));
        if (playerFour != -1)
            UIDs.Add(AirConsole.instance.GetUID(playerFour));

        if (UIDs.Count > 0)
            AirConsole.instance.RequestPersistentData(UIDs);

        // Resends the view, now with the player numbers "1" to "4", to every connected controller,
        // and view-7 to any unseated one.
        SetPlayersView(currentView);
    }

    private void OnDisconnect(int device_id)
    {
        // Only a device that held a slot changes anything here. Its slot passes to the first
        // connected controller that is not already seated; if every other controller is seated,
        // the slot falls back to -1.
        if (device_id == playerOne)
        {
            foreach (int id in AirConsole.instance.GetControllerDeviceIds())
            {
                // The test against device_id keeps the leaving device from being chosen if it
                // still appears in the controller list during this callback.
                if (id != playerTwo && id != playerThree && id != playerFour && id != device_id)
                {
                    playerOne = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);

                    // Saved data is requested again for the new set of seated players, so the
                    // loaded level reflects the replacement.
                    List<string> UIDs = new List<string>();
                    if (playerOne != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerOne));
                    if (playerTwo != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerTwo));
                    if (playerThree != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerThree));
                    if (playerFour != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerFour));

                    if (UIDs.Count > 0)
                        AirConsole.instance.RequestPersistentData(UIDs);

                    // Returning here stops the loop after the first free controller takes the
                    // seat, so at most one replacement is made per disconnect.
                    return;
                }
            }
            // Reached only when no connected controller was free to take the slot.
            playerOne = -1;
        }
        else if (device_id == playerTwo)
        {
            foreach (int id in AirConsole.instance.GetControllerDeviceIds())
            {
                if (id != playerOne && id != playerThree && id != playerFour && id != device_id)
                {
                    playerTwo = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);

                    List<string> UIDs = new List<string>();
                    if (playerOne != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerOne));
                    if (playerTwo != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerTwo));
                    if (playerThree != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerThree));
                    if (playerFour != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerFour));

                    if (UIDs.Count > 0)
                        AirConsole.instance.RequestPersistentData(UIDs);

                    return;
                }
            }
            playerTwo = -1;
        }
        else if (device_id == playerThree)
        {
            foreach (int id in AirConsole.instance.GetControllerDeviceIds())
            {
                if (id != playerOne && id != playerTwo && id != playerFour && id != device_id)
                {
                    playerThree = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);

                    List<string> UIDs = new List<string>();
                    if (playerOne != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerOne));
                    if (playerTwo != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerTwo));
                    if (playerThree != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerThree));
                    if (playerFour != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerFour));

                    if (UIDs.Count > 0)
                        AirConsole.instance.RequestPersistentData(UIDs);

                    return;
                }
            }
            playerThree = -1;
        }
        else if (device_id == playerFour)
        {
            foreach (int id in AirConsole.instance.GetControllerDeviceIds())
            {
                if (id != playerOne && id != playerTwo && id != playerThree && id != device_id)
                {
                    playerFour = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);

                    List<string> UIDs = new List<string>();
                    if (playerOne != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerOne));
                    if (playerTwo != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerTwo));
                    if (playerThree != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerThree));
                    if (playerFour != -1)
                        UIDs.Add(AirConsole.instance.GetUID(playerFour));

                    if (UIDs.Count > 0)
                        AirConsole.instance.RequestPersistentData(UIDs);

                    return;
                }
            }
            playerFour = -1;
        }

    }

    /// <summary>
    /// Walks the response three levels deep, outer properties, then their objects, then the inner
    /// objects, keeping the largest "level" and "tutorial" values it finds. Every value on the
    /// first two levels is re-parsed from its string form, so each must be a JSON object or
    /// JObject.Parse throws. Example: two players saved with level 4 and level 7 give
    /// playerSavedLevel 7.
    /// </summary>
    private void OnPersistentDataLoaded(JToken data)
    {
        JObject jsonResp = JObject.Parse(data.ToString());

        // Reset to 1 on every load so the maximum is taken over this response only; a response
        // with no "level" key leaves level 1.
        playerSavedLevel = 1;

        foreach (JProperty p in jsonResp.Properties())
        {
            JObject jO = JObject.Parse(p.Value.ToString());

            foreach (JProperty p2 in jO.Properties())
            {
                JObject jO2 = JObject.Parse(p2.Value.ToString());

                foreach (JProperty p3 in jO2.Properties())
                {
                    if (p3.Name == "level")
                    {
                        // int.Parse throws if the stored value is not an integer.
                        int saveLevel = int.Parse(p3.Value.ToString());
                        if (playerSavedLevel < saveLevel)
                            playerSavedLevel = saveLevel;
                    }
                    if (p3.Name == "tutorial")
                    {
                        int saveTutorial = int.Parse(p3.Value.ToString());
                        // The tutorial value is only ever raised here, never lowered, because the
                        // larger of the stored static and the saved value is kept.
                        if (LevelSelectManager.tutorialLevel < saveTutorial)
                            LevelSelectManager.tutorialLevel = saveTutorial;
                    }
                }
            }
        }

        // Overwrites the shared current level with the loaded maximum; this repeats each time data
        // arrives, which includes every later join or replacement.
        LevelSelectManager.currentLevel = playerSavedLevel;

        string nextView = "view-2";
        // Example: level 1 with tutorial 1 keeps view-2, while a saved level of 3 or a tutorial
        // value of 2 switches to view-18.
        if (playerSavedLevel > 1 || LevelSelectManager.tutorialLevel > 1)
            nextView = "view-18";

        currentView = nextView;
        SetPlayersView(currentView);
    }

    private void StoreData(int levelID)
    {
        if (playerOne != -1)
        {
            string uid = AirConsole.instance.GetUID(playerOne);

            var vJSON = new {
                Save = levelID
            };
            AirConsole.instance.StorePersistentData("Level", JToken.FromObject(vJSON), uid);
        }
        if (playerTwo != -1)
        {
            string uid = AirConsole.instance.GetUID(playerTwo);

            var vJSON = new
            {
                Save = levelID
            };
            AirConsole.instance.StorePersistentData("Level", JToken.FromObject(vJSON), uid);
        }
        if (playerThree != -1)
        {
            string uid = AirConsole.instance.GetUID(playerThree);

            var vJSON = new
            {
                Save = levelID
            };
            AirConsole.instance.StorePersistentData("Level", JToken.FromObject(vJSON), uid);
        }
        if (playerFour != -1)
        {
            string uid = AirConsole.instance.GetUID(playerFour);

            var vJSON = new
            {
                Save = levelID
            };
            AirConsole.instance.StorePersistentData("Level", JToken.FromObject(vJSON), uid);
        }
    }

    /// <summary>
    /// Removes every handler added in Start, so AirConsole no longer calls into this menu once it
    /// is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (AirConsole.instance != null)
        {
            AirConsole.instance.onReady -= OnReady;
            AirConsole.instance.onConnect -= OnConnect;
            AirConsole.instance.onMessage -= OnMessage;
            AirConsole.instance.onDisconnect -= OnDisconnect;
            AirConsole.instance.onPersistentDataLoaded -= OnPersistentDataLoaded;
            AirConsole.instance.onCustomDeviceStateChange -= OnCustomDeviceStateChange;
        }
    }

    /// <summary>
    /// After the delay, seats each connected controller that holds no slot into the first empty
    /// one, and sends view-7 with controller "True" to any left over once all four slots are
    /// filled.
    /// </summary>
    IEnumerator SetPlayers(float time)
    {
        yield return new WaitForSeconds(time);

        if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady() && AirConsole.instance.GetControllerDeviceIds().Count > 0)
        {
            foreach (int id in AirConsole.instance.GetControllerDeviceIds())
            {
                // Each branch also checks that the id is not already in another slot, so a seated
                // device matches none of them and is neither moved nor sent a new state. Example:
                // slots 3, -1, -1, -1 with controllers [3, 5] leave 3 in place and make 5
                // playerTwo.
                if (playerOne == -1 && id != playerTwo && id != playerThree && id != playerFour)
                {
                    playerOne = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (playerTwo == -1 && id != playerOne && id != playerThree && id != playerFour)
                {
                    playerTwo = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (playerThree == -1 && id != playerOne && id != playerTwo && id != playerFour)
                {
                    playerThree = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (playerFour == -1 && id != playerOne && id != playerTwo && id != playerThree)
                {
                    playerFour = id;
                    var vJSON = new
                    {
                        playerID = id,
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (id != playerOne && id != playerTwo && id != playerThree && id != playerFour)
                {
                    var vJSON = new
                    {
                        playerID = id,
                        controller = "True",
                        view = "view-7"
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
            }

            // Requests saved data for all seated players once the pass ends, feeding
            // OnPersistentDataLoaded.
            List<string> UIDs = new List<string>();
            if (playerOne != -1)
                UIDs.Add(AirConsole.instance.GetUID(playerOne));
            if (playerTwo != -1)
                UIDs.Add(AirConsole.instance.GetUID(playerTwo));
            if (playerThree != -1)
                UIDs.Add(AirConsole.instance.GetUID(playerThree));
            if (playerFour != -1)
                UIDs.Add(AirConsole.instance.GetUID(playerFour));

            if (UIDs.Count > 0)
                AirConsole.instance.RequestPersistentData(UIDs);
        }
    }

    /// <summary>
    /// Sends the given view together with the slot number "1" to "4" for each seated controller and
    /// view-7 with controller "True" for the rest; it sends nothing unless the plugin is ready and
    /// at least one controller is connected.
    /// </summary>
    public void SetPlayersView(string viewName)
    {
        if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady() && AirConsole.instance.GetControllerDeviceIds().Count > 0)
        {
            foreach (int id in AirConsole.instance.GetControllerDeviceIds())
            {
                if (playerOne == id)
                {
                    var vJSON = new
                    {
                        playerID = id,
                        player = "1",
                        view = viewName,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (playerTwo == id)
                {
                    var vJSON = new
                    {
                        playerID = id,
                        player = "2",
                        view = viewName,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (playerThree == id)
                {
                    var vJSON = new
                    {
                        playerID = id,
                        player = "3",
                        view = viewName,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (playerFour == id)
                {
                    var vJSON = new
                    {
                        playerID = id,
                        player = "4",
                        view = viewName,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else
                {
                    var vJSON = new
                    {
                        playerID = id,
                        controller = "True",
                        view = "view-7"
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
            }
        }
    }

    private void OnMessage(int device_id, JToken data)
    {
        // Messages from devices without a slot are dropped.
        if (device_id != playerOne && device_id != playerTwo && device_id != playerThree && device_id != playerFour)
        {
            return;
        }

        // A device id of -1 would match an empty slot in the check above, so it is excluded here;
        // messages without a "data" object are ignored as well. The button name is read from
        // data.data.button.
        if (device_id != -1 && data != null && data["data"] != null)
        {
            string command = (string)data["data"]["button"];

            if (device_id == playerOne || device_id == playerTwo || device_id == playerThree || device_id == playerFour)
            {
                // The command is skipped on a frame where the left mouse button went down.
                if (command == "start" && !Input.GetMouseButtonDown(0))
                {
                    buttonCommand = command;

                    // Start always opens the view-15 group; Update then resets the current level
                    // to 1 before loading.
                    LevelSelectManager.levelGroup = "view-15";
                    currentView = "view-7";

                    // Each slot is sent view-7 and its player number directly, including slots
                    // still at -1.
                    var vJSON = new
                    {
                        playerID = playerOne,
                        player = "1",
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);

                    vJSON = new
                    {
                        playerID = playerTwo,
                        player = "2",
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);

                    vJSON = new
                    {
                        playerID = playerThree,
                        player = "3",
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);

                    vJSON = new
                    {
                        playerID = playerFour,
                        player = "4",
                        view = currentView,
                    };
                    AirConsole.instance.SetCustomDeviceState(vJSON);
                }
                else if (command == "continue" && !Input.GetMouseButtonDown(0))
                {
                    buttonCommand = command;

                    // Picks the level-select group from the loaded level. Example: currentLevel 25
                    // gives view-6, 15 gives view-5, 8 with tutorialLevel 5 or more gives view-4,
                    // and level 1 or a tutorial value below 5 gives view-15.
                    if (LevelSelectManager.currentLevel > 20)
                        LevelSelectManager.levelGroup = "view-6";
                    else if (LevelSelectManager.currentLevel > 10)
                        LevelSelectManager.levelGroup = "view-5";
                    else if (LevelSelectManager.currentLevel == 1 || LevelSelectManager.tutorialLevel < 5)
                        LevelSelectManager.levelGroup = "view-15";
                    else
                        LevelSelectManager.levelGroup = "view-4";

                    currentView = "view-7";

                    // Unlike start, continue goes through SetPlayersView, so unseated controllers
                    // are sent view-7 too.
                    SetPlayersView(currentView);
                }
            }
        }
    }

    void Update()
    {
        // The starting flag makes each command act once, and StopAllCoroutines cancels any pending
        // SetPlayers passes so no seating runs during the fade.
        if (buttonCommand == "start" && !starting)
        {
            StopAllCoroutines();
            starting = true;

            LevelSelectManager.currentLevel = 1;

            // FadeOut gets no scene name and the build index after the menu's own index, so start
            // loads the next scene in build order.
            int curLevel = SceneUtility.GetBuildIndexByScenePath(SceneManager.GetActiveScene().path) + 1;
            GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, curLevel);
        }
        else if (buttonCommand == "continue" && !starting)
        {
            StopAllCoroutines();
            starting = true;

            // Continue loads the level selector by scene name instead of by index.
            GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut("LevelSelector");
        }

        // Escape quits on every platform except WebGL.
        if (Input.GetKeyDown("escape") && Application.platform != RuntimePlatform.WebGLPlayer)
        {
            Application.Quit();
        }
        else if (Input.anyKeyDown && Application.platform != RuntimePlatform.WebGLPlayer && Application.platform != RuntimePlatform.Android)
        {
            // Any other key on platforms other than WebGL and Android also loads the next scene in
            // build order; setting starting here stops a later button command from being acted on.
            starting = true;
            int curLevel = SceneUtility.GetBuildIndexByScenePath(SceneManager.GetActiveScene().path) + 1;
            GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, curLevel);
        }
    }
}
