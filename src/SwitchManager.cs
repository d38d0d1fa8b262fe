using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityStandardAssets.ImageEffects;
using NDream.AirConsole;

using Newtonsoft.Json.Linq;

//This is the class that handles all the communication with the AirConsole controller
[AddComponentMenu("Goroons/Switch Manager")]
public class SwitchManager : MonoBehaviour
{
	/// <summary>
	/// Set from outside (the SELECT button) and consumed once in Update, so the view change runs on
	/// the main thread and the field is reset to null afterwards.
	/// </summary>
	public static string setView = null;
	public ChangeTileset.Tileset tileset = ChangeTileset.Tileset.Yellow;

	/// <summary>
	/// Sorted by GameObject name in Start, so list position decides each character's starting morph
	/// and who gets control first.
	/// </summary>
	List<PlayerInput> characters = new List<PlayerInput> ();
	/// <summary>
	/// Cursor into characters used by Switch; it persists between switches so the search resumes
	/// from the last character handed control.
	/// </summary>
	int listIndex = 0;

	public bool HasPremium{
		get {
			if (AirConsole.instance != null) {
				// True as soon as any connected device is premium, not only the first player.
				return AirConsole.instance.GetPremiumDeviceIds ().Count > 0;
			}

			return false;
		}
	}

	void Update()
	{
		//F1
		if (Input.GetKeyDown (KeyCode.F1)) {
			Antialiasing antialiasing = GetComponent<Antialiasing> ();
			antialiasing.enabled = !antialiasing.enabled;
		}

		//This is the SELECT button on AirConsole
		if (setView != null) {
			// Clear after applying so the same request is not resent every frame.
			SetPlayersView (setView);
			setView = null;
		}
	}

	//NOT IN USE
	void OnGUI()
	{
	}

	void Start()
	{
		//A Canvas Image to make a transition from one level to another
		Instantiate (Resources.Load ("CanvasFade"));

		if (AirConsole.instance != null) {
			//All Communication events with the AirConsole Device
			AirConsole.instance.onConnect += OnConnect;
			AirConsole.instance.onDisconnect += OnDisconnect;
			AirConsole.instance.onPremium += OnPremium;

			AirConsole.instance.onAdShow += OnAdShow;
			AirConsole.instance.onAdComplete += OnAdComplete;
		}

		List<GameObject> gos = new List<GameObject> ();
		foreach (GameObject go in GameObject.FindGameObjectsWithTag ("Player")) {
			gos.Add (go);
		}

		//We sort the objects based on their names
		gos = gos.OrderBy (go => go.name).ToList ();

		//We add all the Player Characters to our class reference.
		foreach (GameObject go in gos) {
			characters.Add (go.GetComponent<PlayerInput> ());
		}

		//We pass the morph index instantly
		for (int i = 0; i < characters.Count; i++) {
			// Index i is cast to MorphModes, so only the first four characters get a valid mode; a
			// fifth would fall outside the enum.
			characters [i].transform.GetComponent<Transformation> ().SetTransformation (i);
		}

		//Debug mode
		if (AirConsole.instance == null) {
			// Without AirConsole the first character is driven by keyboard as player 1 and the
			// rest are left uncontrolled.
			characters [0].SetControl (PlayerInput.InputID.Keyboard, 0, 1);

			for (int i = 1; i < characters.Count; i++) {
				characters [i].SetControl (PlayerInput.InputID.None, -1, 0);
			}
		}

		//We set up our players in a slight delay. Couldn't detect the ColorChange from the despawn and spawn without.
		StartCoroutine (SetPlayers (0.1f));
	}

	//When a player has joined the AirConsole screen
	void OnConnect(int device_id = 0)
	{
		//This is a weird scenario that doesn't have an SwitchManager instance, event is then removed.
		if (this == null) {
			// A destroyed MonoBehaviour compares equal to null in Unity, so a stale handler
			// unsubscribes itself instead of touching dead objects.
			AirConsole.instance.onConnect -= OnConnect;
			return;
		}

		//This is to avoid a player spawning while the event is being sent
		AirConsole.instance.SetActivePlayers (-1);

		int whichPlayerID = 0;

		//Assign a player instance for 4 players; a device keeps the slot it already holds
		if ((MainMenu.playerOne < 0 && device_id != MainMenu.playerTwo && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerOne == device_id) {
			MainMenu.playerOne = device_id;
			whichPlayerID = 1;
			// fourPlayers is sent as the string "True" or "False"; it is true when more than three
			// controllers are connected.
			var playerState = new { device_id = device_id, player = "1", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
			AirConsole.instance.SetCustomDeviceState (playerState);
		} else if ((MainMenu.playerTwo < 0 && device_id != MainMenu.playerThree && device_id != MainMenu.playerFour) || MainMenu.playerTwo == device_id) {
			MainMenu.playerTwo = device_id;
			whichPlayerID = 2;
			var playerState = new { device_id = device_id, player = "2", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
			AirConsole.instance.SetCustomDeviceState (playerState);
		} else if ((MainMenu.playerThree < 0 && device_id != MainMenu.playerFour) || MainMenu.playerThree == device_id) {
			MainMenu.playerThree = device_id;
			whichPlayerID = 3;
			var playerState = new { device_id = device_id, player = "3", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
			AirConsole.instance.SetCustomDeviceState (playerState);
		} else if (MainMenu.playerFour < 0 || MainMenu.playerFour == device_id) {
			MainMenu.playerFour = device_id;
			whichPlayerID = 4;
			var playerState = new { device_id = device_id, player = "4", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
			AirConsole.instance.SetCustomDeviceState (playerState);
		} else {
			// A fifth or later device becomes a spectator and gets no character.
			var spectatorState = new { device_id = device_id, spectator = "True", view = "view-7" };
			AirConsole.instance.SetCustomDeviceState (spectatorState);
		}

		// Every device's state is rewritten so all phones agree after the slot change.
		SetPlayersView("view-0");

		//Assign a character to the Player who joined the game
		if (whichPlayerID > 0) {
			// The joining player takes the first uncontrolled character in name order; if all are
			// controlled, they get none.
			foreach (PlayerInput pinput in characters) {
				if (pinput.IsControlled == false) {
					pinput.SetControl (PlayerInput.InputID.Keyboard, device_id, whichPlayerID);
					break;
				}
			}
		}
	}

	//When a player has left the AirConsole Device
	void OnDisconnect(int device_id)
	{
		//This is a weird scenario that doesn't have an SwitchManager instance, event is then removed.
		if (this == null) {
			// Same stale-instance guard as OnConnect.
			AirConsole.instance.onDisconnect -= OnDisconnect;
			return;
		}

		//We need to find out who removed
		OnLeftGame (device_id);

		//As 4 Player slots are present, we need to find out who left to write to the player's slot that has left and assign them again in their slot
		if (device_id == MainMenu.playerOne) {
			// Looks for a connected device that holds no slot and gives it the vacated slot; the
			// leaving device is skipped in case it is still listed.
			foreach (int dev_id in AirConsole.instance.GetControllerDeviceIds ()) {
				if (dev_id != MainMenu.playerTwo) {
					if (dev_id != MainMenu.playerThree) {
						if (dev_id != MainMenu.playerFour) {
							if (dev_id != device_id) {
								MainMenu.playerOne = dev_id;

								// OnConnect runs first and may place the device in a lower free
								// slot, then the state below forces the slot number chosen here.
								OnConnect (dev_id);
								var playerState = new { device_id = dev_id, player = "1", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
								AirConsole.instance.SetCustomDeviceState (playerState);
								SetPlayersView ("view-0");

								return;
							}
						}
					}
				}
			}

			// No spare device was found, so the slot is marked free with -1.
			MainMenu.playerOne = -1;
			SetPlayersView ("view-0");
		} else if (device_id == MainMenu.playerTwo) {
			foreach (int dev_id in AirConsole.instance.GetControllerDeviceIds ()) {
				if (dev_id != MainMenu.playerOne) {
					if (dev_id != MainMenu.playerThree) {
						if (dev_id != MainMenu.playerFour) {
							if (dev_id != device_id) {
								MainMenu.playerTwo = dev_id;

								OnConnect (dev_id);
								var playerState = new { device_id = dev_id, player = "2", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
								AirConsole.instance.SetCustomDeviceState (playerState);
								SetPlayersView ("view-0");

								return;
							}
						}
					}
				}
			}

			MainMenu.playerTwo = -1;
			SetPlayersView ("view-0");
		} else if (device_id == MainMenu.playerThree) {
			foreach (int dev_id in AirConsole.instance.GetControllerDeviceIds ()) {
				if (dev_id != MainMenu.playerOne) {
					if (dev_id != MainMenu.playerTwo) {
						if (dev_id != MainMenu.playerFour) {
							if (dev_id != device_id) {
								MainMenu.playerThree = dev_id;

								OnConnect (dev_id);
								var playerState = new { device_id = dev_id, player = "3", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
								AirConsole.instance.SetCustomDeviceState (playerState);
								SetPlayersView ("view-0");

								return;
							}
						}
					}
				}
			}

			MainMenu.playerThree = -1;
			SetPlayersView ("view-0");
		} else if (device_id == MainMenu.playerFour) {
			foreach (int dev_id in AirConsole.instance.GetControllerDeviceIds ()) {
				if (dev_id != MainMenu.playerOne) {
					if (dev_id != MainMenu.playerTwo) {
						if (dev_id != MainMenu.playerThree) {
							if (dev_id != device_id) {
								MainMenu.playerFour = dev_id;

								OnConnect (dev_id);
								var playerState = new { device_id = dev_id, player = "4", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = "view-0" };
								AirConsole.instance.SetCustomDeviceState (playerState);
								SetPlayersView ("view-0");

								return;
							}
						}
					}
				}
			}

			MainMenu.playerFour = -1;
			SetPlayersView ("view-0");
		}
	}

	//Quite remove the Communication events when we are quitting the application
	void OnDestroy()
	{
		//Remove all events from the AirConsole Class
		if (AirConsole.instance != null) {
			AirConsole.instance.onConnect -= OnConnect;
			AirConsole.instance.onDisconnect -= OnDisconnect;
			AirConsole.instance.onPremium -= OnPremium;
			AirConsole.instance.onAdShow -= OnAdShow;
			AirConsole.instance.onAdComplete -= OnAdComplete;
		}
	}

	//Set up our players in the flow as preciously state
	IEnumerator SetPlayers(float time)
	{
		// Delay before replaying connections; see the call in Start.
		yield return new WaitForSeconds (time);

		if (AirConsole.instance != null) {
			if (AirConsole.instance.IsAirConsoleUnityPluginReady () && AirConsole.instance.GetControllerDeviceIds ().Count > 0) {
				foreach (int device_id in AirConsole.instance.GetControllerDeviceIds ()) {
					// Treats every device already present as newly connected, so slots and
					// characters are rebuilt after a scene load.
					OnConnect (device_id);
				}
			}
		}
	}

	//Sets the character's visual index according to the position they hold in the player index system
	public void SetPlayersView(string viewName)
	{
		if (AirConsole.instance != null) {
			if (AirConsole.instance.IsAirConsoleUnityPluginReady () && AirConsole.instance.GetControllerDeviceIds ().Count > 0) {
				foreach (int device_id in AirConsole.instance.GetControllerDeviceIds ()) {
					if (MainMenu.playerOne == device_id) {
						var playerState = new { device_id = device_id, player = "1", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = viewName };
						AirConsole.instance.SetCustomDeviceState (playerState);
					} else if (MainMenu.playerTwo == device_id) {
						var playerState = new { device_id = device_id, player = "2", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = viewName };
						AirConsole.instance.SetCustomDeviceState (playerState);
					} else if (MainMenu.playerThree == device_id) {
						var playerState = new { device_id = device_id, player = "3", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = viewName };
						AirConsole.instance.SetCustomDeviceState (playerState);
					} else if (MainMenu.playerFour == device_id) {
						var playerState = new { device_id = device_id, player = "4", fourPlayers = (AirConsole.instance.GetControllerDeviceIds ().Count > 3).ToString (), view = viewName };
						AirConsole.instance.SetCustomDeviceState (playerState);
					} else {
						// Devices without a slot always get the spectator view, whatever viewName
						// asks for.
						var spectatorState = new { device_id = device_id, spectator = "True", view = "view-7" };
						AirConsole.instance.SetCustomDeviceState (spectatorState);
					}
				}
			}
		}
	}

	//When a player finishes a level, we need to store their information in their AirConsole persistent data.
	//Players without the premium version are capped at level 5.
	public void StoreData(int levelID)
	{
		// -1 means the slot is empty. AirConsole.instance is used without a null check, so this
		// needs AirConsole running.
		if (MainMenu.playerOne != -1) {
			int levelTotal = levelID;

			// Non-premium players are capped: finishing level 8 stores 5; level 3 stores 3.
			if (AirConsole.instance.IsPremium (MainMenu.playerOne) == false && levelTotal > 5) {
				levelTotal = 5;
			}

			string uid = AirConsole.instance.GetUID (MainMenu.playerOne);
			var levelNumber = new { level = levelTotal };
			// Each player's value is stored under the same "Level" key, keyed by their own UID.
			AirConsole.instance.StorePersistentData ("Level", JToken.FromObject (levelNumber), uid);
		}

		if (MainMenu.playerTwo != -1) {
			int levelTotal = levelID;

			if (AirConsole.instance.IsPremium (MainMenu.playerTwo) == false && levelTotal > 5) {
				levelTotal = 5;
			}

			string uid = AirConsole.instance.GetUID (MainMenu.playerTwo);
			var levelNumber = new { level = levelTotal };
			AirConsole.instance.StorePersistentData ("Level", JToken.FromObject (levelNumber), uid);
		}

		if (MainMenu.playerThree != -1) {
			int levelTotal = levelID;

			if (AirConsole.instance.IsPremium (MainMenu.playerThree) == false && levelTotal > 5) {
				levelTotal = 5;
			}

			string uid = AirConsole.instance.GetUID (MainMenu.playerThree);
			var levelNumber = new { level = levelTotal };
			AirConsole.instance.StorePersistentData ("Level", JToken.FromObject (levelNumber), uid);
		}

		if (MainMenu.playerFour != -1) {
			int levelTotal = levelID;

			if (AirConsole.instance.IsPremium (MainMenu.playerFour) == false && levelTotal > 5) {
				levelTotal = 5;
			}

			string uid = AirConsole.instance.GetUID (MainMenu.playerFour);
			var levelNumber = new { level = levelTotal };
			AirConsole.instance.StorePersistentData ("Level", JToken.FromObject (levelNumber), uid);
		}
	}

	//When a player completes a tutorial, we need to register that in their AirConsole persistent data as well
	public void StoreTutorialData(int tutorialID)
	{
		if (MainMenu.playerOne != -1) {
			string uid = AirConsole.instance.GetUID (MainMenu.playerOne);
			var tutorialNumber = new { tutorial = tutorialID };
			AirConsole.instance.StorePersistentData ("Tutorial", JToken.FromObject (tutorialNumber), uid);
		}

		if (MainMenu.playerTwo != -1) {
			string uid = AirConsole.instance.GetUID (MainMenu.playerTwo);
			var tutorialNumber = new { tutorial = tutorialID };
			AirConsole.instance.StorePersistentData ("Tutorial", JToken.FromObject (tutorialNumber), uid);
		}

		if (MainMenu.playerThree != -1) {
			string uid = AirConsole.instance.GetUID (MainMenu.playerThree);
			var tutorialNumber = new { tutorial = tutorialID };
			AirConsole.instance.StorePersistentData ("Tutorial", JToken.FromObject (tutorialNumber), uid);
		}

		if (MainMenu.playerFour != -1) {
			string uid = AirConsole.instance.GetUID (MainMenu.playerFour);
			var tutorialNumber = new { tutorial = tutorialID };
			AirConsole.instance.StorePersistentData ("Tutorial", JToken.FromObject (tutorialNumber), uid);
		}
	}

	//When an AD is about to be shown, we need to mute all the audio from Unity
	void OnAdShow()
	{
		// Static volumes are read every frame by each AudioCheck, so setting them to zero mutes
		// all sources at once.
		AudioCheck.VolumeMusic = 0;
		AudioCheck.VolumeSound = 0;
	}

	//When an AD has completed, we need to revert back to normality
	void OnAdComplete(bool ad_was_shown)
	{
		// Restored to full whether or not the ad was actually shown.
		AudioCheck.VolumeMusic = 1;
		AudioCheck.VolumeSound = 1;
	}

	//When a player has bought premium version on their device
	void OnPremium(int device_id)
	{
		
	}

	//Calls for an AD to be shown on AirConsole
	public void ShowAd()
	{
		if (AirConsole.instance != null) {
			AirConsole.instance.ShowAd ();
		}
	}

	public void ShowPremium()
	{
		if (AirConsole.instance != null) {
			var premiumState = new { premium = true };
			// Sent to every device, not just one player.
			AirConsole.instance.Broadcast (premiumState);
		}
	}

	//Find the player who has left and clear their control
	void OnLeftGame(int device_id)
	{
		foreach (PlayerInput pinput in characters) {
			if (pinput.IsControlled == true) {
				// Only the first character owned by the device is released.
				if (pinput.GetACID () == device_id) {
					pinput.ClearControl ();
					break;
				}
			}
		}
	}

	//Switching from one character to another
	public IEnumerator Switch(PlayerInput pInput)
	{
		//We externally delay in LateUpdate.
		yield return new WaitForEndOfFrame ();

		// Only switches when the current character is standing still or winded.
		PlayerMovement pMove = pInput.GetComponent<PlayerMovement> ();

		//If active script isn't currently moving
		if (pMove.Moving == false || pMove.Winded == true) {
			int attempts = 0;
			bool quit = false;
			//Find the player who is not controlled by someone, for up to 4 players
			while (characters [listIndex].GetACID () != -1) {
				if (attempts >= characters.Count) {
					quit = true;
					break;
				} else {
					attempts++;

					listIndex++;
					if (listIndex >= characters.Count) {
						listIndex = 0;
					}
				}
			}

			//We couldn't find another player to swith to
			if (quit) {
				yield break;
			}

			//We now pass the control to the other player
			characters [listIndex].SetControl (pInput.GetInputID (), pInput.GetACID (), pInput.GetIndicator ());

			SFX.PlayAudio ("Switch");

			//We need to signal the player who is controlled by the main device, it is safe to turn off the nubs and this player is now off duty.
			if (AirConsole.instance != null) {
				var offDutyState = new { state = 100 };
				// State 100 tells the controller this character is no longer under its control.
				AirConsole.instance.Message (pInput.GetACID (), offDutyState);
			}

			//Clear the control of the active controlled Player, this now indicates for the game to hold the character in place until something else happens
			pInput.ClearControl ();
		}
	}
}
