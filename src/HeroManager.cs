/*
 * Assigns connected AirConsole controllers to the four player slots held in MainMenu's static
 * fields and keeps each phone's custom device state (slot number, view name or spectator flag) in
 * step. Start subscribes to the AirConsole events, creates CanvasFade, and after 0.1 s replays
 * OnConnect for controllers already connected. OnDisconnect hands a freed slot to another
 * connected controller that has none, or empties it to -1. SetPlayersView sends every device its
 * slot and a view; OnPremium and a player's skip button both set a view and fade to another scene.
 * OnDestroy removes the handlers added in Start.
 */
using NDream.AirConsole;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Goroons/Hero Manager")]
public class HeroManager : MonoBehaviour
{
    void Start()
    {
        // Without an AirConsole instance no handlers are attached, and the SetPlayers and
        // SetPlayersView calls below send nothing.
        if (AirConsole.instance != null)
        {
            AirConsole.instance.onConnect += OnConnect;
            AirConsole.instance.onMessage += OnMessage;
            AirConsole.instance.onDisconnect += OnDisconnect;
            AirConsole.instance.onPremium += OnPremium;
        }
        Instantiate(Resources.Load("CanvasFade"));
        // Waits 0.1 s, then runs OnConnect for each controller connected at that point.
        StartCoroutine(SetPlayers(0.1f));
        // Runs now, before that delayed pass assigns slots, and sends state only if the plugin is
        // ready with at least one controller.
        SetPlayersView("view-3");
    }

    /// <summary>
    /// We try to give a device the next available playerToken that is unused.
    /// </summary>
    /// <param name="device_id"></param>
    void OnConnect(int device_id = 0)
    {
        // After the object is destroyed this handler removes itself and does nothing else.
        if (this == null)
        {
            AirConsole.instance.onConnect -= OnConnect;
            return;
        }

        // The tests against later slots stop a device that already holds one from taking an
        // earlier free slot: with device 7 in playerThree and slots one and two empty, the first
        // two tests fail and the third keeps 7 in slot 3.
        AirConsole.instance.SetActivePlayers(-1);
        // Fills the slot this device already has, or else the first empty slot (below 0); a repeat
        // call gives the same slot.
        if ((MainMenu.playerOne < 0 && device_id != MainMenu.playerTwo && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerOne == device_id) // checks if playerOne is
        {
            MainMenu.playerOne = device_id;                                      // not set or dc`ed
            var data = new { device = device_id, player = "1", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(data);
        }
        else if ((MainMenu.playerTwo < 0 && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerTwo == device_id)
        {
            MainMenu.playerTwo = device_id;
            var data = new { device = device_id, player = "2", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(data);
        }
        else if ((MainMenu.playerThree < 0 && device_id != MainMenu.playerFour) || MainMenu.playerThree == device_id)
        {
            MainMenu.playerThree = device_id;
            var data = new { device = device_id, player = "3", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(data);
        }
        else if (MainMenu.playerFour < 0 || MainMenu.playerFour == device_id)
        {
            MainMenu.playerFour = device_id;
            var data = new { device = device_id, player = "4", view = "view-3" };
            AirConsole.instance.SetCustomDeviceState(data);
        }
        else // 5th player entered
        {
            // A device that gets no slot receives the spectator flag and its own view instead of a
            // player number.
            var data = new { device = device_id, spectator = "True", view = "view-7" };
            AirConsole.instance.SetCustomDeviceState(data);
        }
    }

    /// <summary>
    /// This is when someone leaves the game. We check if they had a playerToken,
    /// and if so, we want to make the playerToken available again for someone else
    /// </summary>
    /// <param name="device_id"></param>
    void OnDisconnect(int device_id)
    {
        if (this == null)
        {
            AirConsole.instance.onDisconnect -= OnDisconnect;
            return;
        }

        // Only a slotted device changes anything; a spectator leaving is ignored. The first listed
        // controller holding no other slot takes over, which can be a spectator, and the leaving
        // device is excluded by id. With no such controller the slot becomes -1, which OnConnect
        // treats as empty.
        if (device_id == MainMenu.playerOne)
        {
            foreach (int device_id2 in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device_id2 != MainMenu.playerTwo && device_id2 != MainMenu.playerThree && device_id2 != MainMenu.playerFour && device_id2 != device_id)
                {
                    MainMenu.playerOne = device_id2;
                    // OnConnect finds the phone in this slot and sends its state; the state below
                    // says the same slot.
                    OnConnect(device_id2);
                    var data = new { device = device_id2, player = "1", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(data);
                    return;
                }
            }
            MainMenu.playerOne = -1;
        }
        else if (device_id == MainMenu.playerTwo)
        {
            // Slots two to four repeat the same hand-over with their own slot number.
            foreach (int device_id2 in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device_id2 != MainMenu.playerOne && device_id2 != MainMenu.playerThree && device_id2 != MainMenu.playerFour && device_id2 != device_id)
                {
                    MainMenu.playerTwo = device_id2;
                    OnConnect(device_id2);
                    var data = new { device = device_id2, player = "2", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(data);
                    return;
                }
            }
            MainMenu.playerTwo = -1;
        }
        else if (device_id == MainMenu.playerThree)
        {
            foreach (int device_id2 in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device_id2 != MainMenu.playerOne && device_id2 != MainMenu.playerTwo && device_id2 != MainMenu.playerFour && device_id2 != device_id)
                {
                    MainMenu.playerThree = device_id2;
                    OnConnect(device_id2);
                    var data = new { device = device_id2, player = "3", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(data);
                    return;
                }
            }
            MainMenu.playerThree = -1;
        }
        else if (device_id == MainMenu.playerFour)
        {
            foreach (int device_id2 in AirConsole.instance.GetControllerDeviceIds())
            {
                if (device_id2 != MainMenu.playerOne && device_id2 != MainMenu.playerTwo && device_id2 != MainMenu.playerThree && device_id2 != device_id)
                {
                    MainMenu.playerFour = device_id2;
                    OnConnect(device_id2);
                    var data = new { device = device_id2, player = "4", view = "view-3" };
                    AirConsole.instance.SetCustomDeviceState(data);
                    return;
                }
            }
            MainMenu.playerFour = -1;
        }
    }

    private void OnDestroy()
    {
        if (AirConsole.instance != null)
        {
            // Unsubscribes the four handlers added in Start.
            AirConsole.instance.onConnect -= OnConnect;
            AirConsole.instance.onMessage -= OnMessage;
            AirConsole.instance.onDisconnect -= OnDisconnect;
            AirConsole.instance.onPremium -= OnPremium;
        }
    }

    /// <summary>
    /// Replays OnConnect for each connected controller after the delay, filling empty slots in
    /// controller-list order; slotted devices keep their slots.
    /// </summary>
    IEnumerator SetPlayers(float time)
    {
        yield return new WaitForSeconds(time);
        if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady()
            && AirConsole.instance.GetControllerDeviceIds().Count > 0)
        {
            foreach (int device_id in AirConsole.instance.GetControllerDeviceIds())
            {
                OnConnect(device_id);
            }
        }
    }

    /// <summary>
    /// Sends each connected controller its state with the given view: a slotted device gets its
    /// slot and fourPlayers, true with four or more controllers connected, while any other device
    /// gets the spectator state whatever view was asked for.
    /// </summary>
    public void SetPlayersView(string viewName)
    {
        if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady()
            && AirConsole.instance.GetControllerDeviceIds().Count > 0)
        {
            foreach (int device_id in AirConsole.instance.GetControllerDeviceIds())
            {
                if (MainMenu.playerOne == device_id)
                {
                    var data = new { device = device_id, player = "1",
                        fourPlayers = (AirConsole.instance.GetControllerDeviceIds().Count > 3), view = viewName };
                    AirConsole.instance.SetCustomDeviceState(data);
                }
                else if (MainMenu.playerTwo == device_id)
                {
                    var data = new { device = device_id, player = "2",
                        fourPlayers = (AirConsole.instance.GetControllerDeviceIds().Count > 3), view = viewName };
                    AirConsole.instance.SetCustomDeviceState(data);
                }
                else if (MainMenu.playerThree == device_id)
                {
                    var data = new { device = device_id, player = "3",
                        fourPlayers = (AirConsole.instance.GetControllerDeviceIds().Count > 3), view = viewName };
                    AirConsole.instance.SetCustomDeviceState(data);
                }
                else if (MainMenu.playerFour == device_id)
                {
                    var data = new { device = device_id, player = "4",
                        fourPlayers = (AirConsole.instance.GetControllerDeviceIds().Count > 3), view = viewName };
                    AirConsole.instance.SetCustomDeviceState(data);
                }
                else // 5th player entered
                {
                    var data = new { device = device_id, spectator = "True", view = "view-7" };
                    AirConsole.instance.SetCustomDeviceState(data);
                }
            }
        }
    }

    /// <summary>
    /// The device id is not used: every phone switches to view-0 and the scene fades to Level 21,
    /// with -1 as the level number.
    /// </summary>
    void OnPremium(int device_id)
    {
        string levelName = "Level 21";
        string viewName = "view-0";
        SetPlayersView(viewName);
        GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(levelName, -1, 0.5f);
    }

    void OnMessage(int device_id, JToken data)
    {
        // Messages from devices without a slot are only logged.
        if (device_id != MainMenu.playerOne && device_id != MainMenu.playerTwo 
            && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour)
        {
            Debug.Log("Spectator action: " + device_id);
        }
        else if (device_id != -1 && data != null && data["data"] != null)
        {
            // Empty slots hold -1, so an id of -1 passes the spectator test by matching one; the
            // check above keeps it from acting. The button name is read from data.data.button.
            string message = (string)data["data"]["button"];

            if (device_id == MainMenu.playerOne || device_id == MainMenu.playerTwo 
                || device_id == MainMenu.playerThree || device_id == MainMenu.playerFour)
            {
                // skip goes to the Cover scene with view-18, or to Level 21 with view-0 when any
                // connected device has premium.
                if (message == "skip")
                {
                    string levelName = "Cover";
                    string viewName = "view-18";
                    if (AirConsole.instance.GetPremiumDeviceIds().Count > 0)
                    {
                        viewName = "view-0";
                        levelName = "Level 21";
                    }
                    SetPlayersView(viewName);
                    GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(levelName, -1, 0.5f);
                }
            }
        }
    }
}
