/*
 * Runs the level-select scene for up to four AirConsole controllers plus spectators. Start
 * subscribes the connect, message, disconnect and ad events, places the youAreHere marker for the
 * current page, and sends every controller its view. After 0.1 seconds it re-runs slot assignment
 * for each connected device. OnConnect and OnDisconnect fill the four player slots kept in
 * MainMenu's static fields, and SetPlayersView pushes a device state built from those slots,
 * currentLevel and a view name. OnMessage turns player button presses into page changes, level or
 * tutorial loads, or a return to the cover scene; the static fields here keep their values between
 * scene loads.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;

[AddComponentMenu("Goroons/Level Select Manager")]
public class LevelSelectManager : MonoBehaviour {

	/// <summary>
	/// Highest level a player may open: a level button is acted on only when its number is at most
	/// this value. It is also sent to each player controller as its level field.
	/// </summary>
	public static int currentLevel = 1;
	/// <summary>
	/// Selects the tutorial scene loaded by the tutorial button; 2, 3 and 4 choose their own
	/// scenes, and any other value, 1 included, loads the first one.
	/// </summary>
	public static int tutorialLevel = 1;

	/// <summary>
	/// Name of the level page shown on player controllers. Back and fwd step only between view-4,
	/// view-5 and view-6, so they leave the starting value view-15 unchanged until skip replaces it
	/// with view-4.
	/// </summary>
	public static string levelGroup = "view-15";

	/// <summary>
	/// Marker reparented under the LocationGreen, LocationRed or LocationYellow object with a zero
	/// local position, so it sits at that object's origin.
	/// </summary>
	public Transform youAreHere;

	// Use this for initialization
	void Start () {
		// Without an AirConsole instance nothing is subscribed, and SetPlayers and SetPlayersView
		// send nothing, since they make the same check.
		if (AirConsole.instance != null) { 
			AirConsole.instance.onConnect += OnConnect;
			AirConsole.instance.onMessage += OnMessage;
			AirConsole.instance.onDisconnect += OnDisconnect;
			AirConsole.instance.onAdShow += OnAdShow;
			AirConsole.instance.onAdComplete += OnAdComplete;
		}
		
		// Only view-6 and view-5 move the marker at start; for any other page it keeps the
		// position it has in the scene.
		if (levelGroup == "view-6") {
			youAreHere.SetParent (GameObject.Find("LocationGreen").transform);
			youAreHere.localPosition = Vector3.zero;
		} else if (levelGroup == "view-5") {
			youAreHere.SetParent (GameObject.Find("LocationRed").transform);
			youAreHere.localPosition = Vector3.zero;
		}

		// Slot assignment runs only after the 0.1 second wait, whereas SetPlayersView on the next
		// line runs at once with the slots as MainMenu already holds them.
		StartCoroutine (SetPlayers (0.1f));

		SetPlayersView (levelGroup);

		Instantiate (Resources.Load ("CanvasFade"));
	}

	// Update is called once per frame
	void Update () {
		// Keyboard shortcuts are skipped on WebGL builds. Escape fades to the MainMenu scene; any
		// other key fades to the next build index, so an active scene at build index 3 requests
		// index 4. FadeOut is called here either with a scene name and -1, or with null and an
		// index.
		if (Application.platform != RuntimePlatform.WebGLPlayer) {
			if (Input.GetKeyDown ("escape")) {
				GameObject.Find ("CanvasFade").GetComponent<TransitionManager> ().FadeOut ("MainMenu", -1, 0.5f);
			} else if (Input.anyKeyDown) {
				int levelIndex = SceneUtility.GetBuildIndexByScenePath(SceneManager.GetActiveScene().path) + 1;
				GameObject.Find ("CanvasFade").GetComponent<TransitionManager> ().FadeOut (null, levelIndex, 0.5f);
			}
		}
	}

	void OnConnect (int device_id = 0) {
		// Handlers also run from SetPlayers and OnDisconnect; when this component is already
		// destroyed, the handler unsubscribes and returns without assigning a slot.
		if (this == null) {
			AirConsole.instance.onConnect -= OnConnect;
			return;
		}

		AirConsole.instance.SetActivePlayers(-1);
		
		// A device takes the first slot that is empty and not held by it under a later slot, or
		// the slot it already holds, so a reconnecting device keeps its number. Example: with
		// slots 5, -1, 7, -1, device 9 gets slot 2, while device 7 skips slot 2 because it matches
		// slot 3 and is resent as player 3.
		if ((MainMenu.playerOne < 0 && device_id != MainMenu.playerTwo && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerOne == device_id) {
			MainMenu.playerOne = device_id;
			
			// Player controllers receive their device id, slot number as a string, currentLevel
			// and the current page.
			var stateOne = new {
				device = device_id,
				player = "1",
				level = currentLevel,
				view = levelGroup
			};
			AirConsole.instance.SetCustomDeviceState(stateOne);
		} else if ((MainMenu.playerTwo < 0 && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerTwo == device_id) {
			MainMenu.playerTwo = device_id;

			var stateTwo = new {
				device = device_id,
				player = "2",
				level = currentLevel,
				view = levelGroup
			};
			AirConsole.instance.SetCustomDeviceState(stateTwo);
		} else if ((MainMenu.playerThree < 0 && device_id != MainMenu.playerFour) || MainMenu.playerThree == device_id) {
			MainMenu.playerThree = device_id;

			var stateThree = new {
				device = device_id,
				player = "3",
				level = currentLevel,
				view = levelGroup
			};

			AirConsole.instance.SetCustomDeviceState(stateThree);
		} else if (MainMenu.playerFour < 0 || MainMenu.playerFour == device_id) {
			MainMenu.playerFour = device_id;

			var stateFour = new {
				device = device_id,
				player = "4",
				level = currentLevel,
				view = levelGroup
			};

			AirConsole.instance.SetCustomDeviceState(stateFour);
		} else {
			// With all four slots held by other devices, the controller gets the spectator view-7
			// with no player number or level.
			var state = new {
				device = device_id,
				spectator = "True",
				view = "view-7"
			};

			AirConsole.instance.SetCustomDeviceState (state);
		}
	}

	void OnDisconnect(int device_id) {
		if (this == null) {
			AirConsole.instance.onDisconnect -= OnDisconnect;
			return;
		}

		// Only a device that held a slot is handled; a spectator leaving changes nothing.
		if (device_id == MainMenu.playerOne) {
			foreach (int player in AirConsole.instance.GetControllerDeviceIds()) {
				// The first connected controller not in another slot takes the freed slot, and the
				// leaving id is excluded in case it is still listed. OnConnect then matches it to
				// that slot by equality and sends its state, and the same state is sent again
				// before returning.
				if (player != MainMenu.playerTwo && player != MainMenu.playerThree && player !=  MainMenu.playerFour && player != device_id) {
					MainMenu.playerOne = player;

					OnConnect (player);

					var state = new {
						device = player,
						player = "1",
						level = currentLevel,
						view = levelGroup
					};
		
					AirConsole.instance.SetCustomDeviceState(state);
					return;
				}
            }
			// No free controller was found, so the slot is emptied with -1, which OnConnect treats
			// as free.
			MainMenu.playerOne = -1;
		} else if (device_id == MainMenu.playerTwo) {
			foreach (int player in AirConsole.instance.GetControllerDeviceIds()) {
				if (player != MainMenu.playerOne && player != MainMenu.playerThree && player !=  MainMenu.playerFour && player != device_id) {
					MainMenu.playerTwo = player;

					OnConnect (player);
					
					var state = new {
						device = player,
						player = "2",
						level = currentLevel,
						view = levelGroup
					};
		
					AirConsole.instance.SetCustomDeviceState(state);
					return;
				}
            }
			MainMenu.playerTwo = -1;
		} else if (device_id == MainMenu.playerThree) {
			foreach (int player in AirConsole.instance.GetControllerDeviceIds()) {
				if (player != MainMenu.playerOne && player != MainMenu.playerTwo && player !=  MainMenu.playerFour && player != device_id) {
					MainMenu.playerThree = player;

					OnConnect (player);
					
					var state = new {
						device = player,
						player = "3",
						level = currentLevel,
						view = levelGroup
					};
		
					AirConsole.instance.SetCustomDeviceState(state);
					return;
				}
            }
			MainMenu.playerThree = -1;
		} else if (device_id == MainMenu.playerFour) {
			foreach (int player in AirConsole.instance.GetControllerDeviceIds()) {
				if (player != MainMenu.playerOne && player != MainMenu.playerTwo && player !=  MainMenu.playerThree && player != device_id) {
					MainMenu.playerFour = player;

					OnConnect (player);
					
					var state = new {
						device = player,
						player = "4",
						level = currentLevel,
						view = levelGroup
					};
		
					AirConsole.instance.SetCustomDeviceState(state);
					return;
				}
            }
			MainMenu.playerFour = -1;
		}
	}

	/// <summary>
	/// Removes every handler Start added, so later AirConsole events no longer reach this
	/// component.
	/// </summary>
	void OnDestroy() {
        if (AirConsole.instance != null) {
            AirConsole.instance.onConnect -= OnConnect;
            AirConsole.instance.onMessage -= OnMessage;
            AirConsole.instance.onDisconnect -= OnDisconnect;
            AirConsole.instance.onAdShow -= OnAdShow;
            AirConsole.instance.onAdComplete -= OnAdComplete;
        }
    }

    /// <summary>
    /// Music and sound are muted while an ad plays and set back to 1 when it ends, whether or not
    /// the ad was shown.
    /// </summary>
    void OnAdShow() {
        AudioCheck.VolumeMusic = 0;
        AudioCheck.VolumeSound = 0;
    }

    void OnAdComplete(bool ad_was_shown) {
        AudioCheck.VolumeMusic = 1;
        AudioCheck.VolumeSound = 1;
    }

	/// <summary>
	/// After waiting, runs OnConnect for every connected controller, but only once the plugin
	/// reports ready and at least one controller is present.
	/// </summary>
	IEnumerator SetPlayers(float time) {
		yield return new WaitForSeconds (time);
		if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady () && AirConsole.instance.GetControllerDeviceIds().Count > 0) {
			foreach (int player in AirConsole.instance.GetControllerDeviceIds()) {
				OnConnect (player);
			}
		}
	}

	/// <summary>
	/// Sends each connected controller its state using viewName without changing levelGroup, so
	/// callers can show view-3 or view-7 for a moment. Devices outside the four slots always get
	/// the spectator view-7.
	/// </summary>
	public void SetPlayersView(string viewName) {
		if (AirConsole.instance != null && AirConsole.instance.IsAirConsoleUnityPluginReady () && AirConsole.instance.GetControllerDeviceIds().Count > 0) {
			foreach (int player in AirConsole.instance.GetControllerDeviceIds()) {
				if (MainMenu.playerOne == player) {
					var stateOne = new {
						device = player,
						player = "1",
						level = currentLevel,
						view = viewName
					};
					AirConsole.instance.SetCustomDeviceState(stateOne);
				} else if (MainMenu.playerTwo == player) {
					var stateTwo = new {
						device = player,
						player = "2",
						level = currentLevel,
						view = viewName
					};
					AirConsole.instance.SetCustomDeviceState(stateTwo);
				} else if (MainMenu.playerThree == player) {
					var stateThree = new {
						device = player,
						player = "3",
						level = currentLevel,
						view = viewName
					};

					AirConsole.instance.SetCustomDeviceState(stateThree);
				} else if (MainMenu.playerFour == player) {
					var stateFour = new {
						device = player,
						player = "4",
						level = currentLevel,
						view = viewName
					};

					AirConsole.instance.SetCustomDeviceState(stateFour);
				} else {
					var state = new {
						device = player,
						spectator = "True",
						view = "view-7"
					};

					AirConsole.instance.SetCustomDeviceState (state);
				}
			}
		}
	}

	void OnMessage(int device_id, JToken data) {
		// Messages from devices outside the slots are only logged. Slot holders need a non-null
		// payload with a data object whose button field names the action.
		if (device_id != MainMenu.playerOne && device_id != MainMenu.playerTwo && device_id != MainMenu.playerThree && device_id !=  MainMenu.playerFour) {
			Debug.Log ("Spectator action: " + device_id);
		} else if (device_id != -1 && data != null && data ["data"] != null) {
			string button = (string)data ["data"] ["button"];

			if (device_id == MainMenu.playerOne || device_id == MainMenu.playerTwo || device_id == MainMenu.playerThree || device_id == MainMenu.playerFour) {

				// Controller input is ignored in a frame where the left mouse button was pressed.
				if (!Input.GetMouseButtonDown (0)) {
					// Back steps view-6 to view-5 to view-4 and stops there, while fwd steps the
					// other way and stops at view-6; either way the page is resent to all
					// controllers.
					if (button == "back") {
						if (levelGroup == "view-6") {
							levelGroup = "view-5";
							youAreHere.SetParent (GameObject.Find("LocationRed").transform);
							youAreHere.localPosition = Vector3.zero;
						} else if (levelGroup == "view-5") {
							levelGroup = "view-4";
							youAreHere.SetParent (GameObject.Find("LocationYellow").transform);
							youAreHere.localPosition = Vector3.zero;
						}

						SetPlayersView (levelGroup);
					} 

					if (button == "fwd") {
						if (levelGroup == "view-4") {
							levelGroup = "view-5";
							youAreHere.SetParent (GameObject.Find("LocationRed").transform);
							youAreHere.localPosition = Vector3.zero;
						} else if (levelGroup == "view-5") {
							levelGroup = "view-6";
							youAreHere.SetParent (GameObject.Find("LocationGreen").transform);
							youAreHere.localPosition = Vector3.zero;
						}
						
						SetPlayersView (levelGroup);
					} 

					if (button.Contains("level")) {
						// The number is whatever follows the text level: level12 splits into an
						// empty string and 12, giving 12, and later becomes the scene name Level
						// 12.
						int levelNumber = int.Parse(button.Split(new string[] { "level" }, System.StringSplitOptions.None)[1]);

						// Levels above 20 need at least one premium device. Without one, all
						// devices receive a premium flag, controllers switch to view-3, and no
						// scene loads.
						if (levelNumber > 20 && AirConsole.instance.GetPremiumDeviceIds().Count < 1) {
							var premiumState = new {
								premium = true
							};
							AirConsole.instance.Broadcast(premiumState);

							string switchView = "view-3";
							SetPlayersView (switchView);					
						} else if (levelNumber <= 20 || AirConsole.instance.GetPremiumDeviceIds().Count > 0) {
							// Only unlocked levels load; with currentLevel 5, level6 does nothing.
							if (levelNumber <= currentLevel) {
								string switchView = "view-7";
								SetPlayersView (switchView);
								
								SwitchManager.setView = "view-0";

								string levelScene = button.Replace("level", "Level ");
								GameObject.Find ("CanvasFade").GetComponent<TransitionManager> ().FadeOut (levelScene, -1, 0.5f);
								
								if (GameObject.Find ("Jukebox")) {
									// Music follows the level's range: above 20, 11 to 20, and 10
									// or below each get their own track, and none changes when no
									// Jukebox object exists.
									if (levelNumber > 20) {
										GameObject.Find ("Jukebox").GetComponent<SongTransition> ().TransitionEffect ("World03", 1);
									} else if (levelNumber > 10) {
										GameObject.Find ("Jukebox").GetComponent<SongTransition> ().TransitionEffect ("World02", 1);
									} else {
										GameObject.Find ("Jukebox").GetComponent<SongTransition> ().TransitionEffect ("World01", 1);
									}
								}
							}
						}
					}

					if (button == "tutorial") {
						string switchView = "view-7";
						SetPlayersView (switchView);
						SwitchManager.setView = "view-0";
						string tutorialScene = "Tutorial 01 Jump";
						switch (tutorialLevel) {
						case 2:
							tutorialScene = "Tutorial 02 Bridge";
							break;
						case 3:
							tutorialScene = "Tutorial 03 Push";
							break;
						case 4:
							tutorialScene = "Tutorial 04 Heavy";
							break;
						default:
							break;
						}

						GameObject.Find ("CanvasFade").GetComponent<TransitionManager> ().FadeOut (tutorialScene, -1, 0.5f);

						if (GameObject.Find ("Jukebox")) {
							GameObject.Find ("Jukebox").GetComponent<SongTransition> ().TransitionEffect ("World01", 1);
						}
					}

					// Skip moves to view-4 unless the page is already view-5 or view-6, then
					// resends the page.
					if (button == "skip") {
						string switchView = "view-4";
						if (levelGroup != "view-5" && levelGroup != "view-6") {
							levelGroup = switchView;
						}

						SetPlayersView (levelGroup);
					}

					// Menu switches controllers to view-7, fades to the Cover scene and, if a
					// Jukebox exists, changes the song.
					if (button == "menu") {
						string switchView = "view-7";
						SetPlayersView (switchView);

						string coverScene = "Cover";
						GameObject.Find ("CanvasFade").GetComponent<TransitionManager> ().FadeOut (coverScene, -1, 0.5f);

						if (GameObject.Find ("Jukebox")) {
							GameObject.Find ("Jukebox").GetComponent<SongTransition> ().TransitionEffect ("Song01", 1);
						}
					}

				}
			}
		}
	}
}
