using System;
using UnityEngine;

[AddComponentMenu("Melneto/Door Slot Manager")]
public class DoorSlotManager : MonoBehaviour {
    
    /// <summary>
    /// For establishing each player at this door.
    /// </summary>
    [Serializable]
    private struct PlayerAndMarker {
        public PlayerMovement pM;
        public SpriteRenderer sR;   
    }

    // Adventurer-playersMarkers pairs.
    private PlayerAndMarker[]   playersMarkers = new PlayerAndMarker[4];
    /// <summary>
    /// These are filled in Start from children DoorMarker/CM1 to CM4, in that order.
    /// </summary>
    private SpriteRenderer[]    allMarkers = new SpriteRenderer[4];

    /// <summary>
    /// Player indicators index this array directly, so every indicator must fall in 0 to 4.
    /// </summary>
    public Color[]  allColors = new Color[5];

    void Start() {
        // Allocate all markers and move them laterally depending on flip;
        for (int i = 0; i < allMarkers.Length; i++) {
            allMarkers[i] = transform.Find("DoorMarker/CM" + (i + 1)).GetComponent<SpriteRenderer>();
        }

        // Only an exact -1 x scale counts as mirrored. Swapping markers 1 with 2 and 3 with 4
        // keeps the on-screen order of each pair.
        if (transform.localScale.x == -1) { // Switch pairs in order to maintain adventurer layout.
            SpriteRenderer temp = allMarkers[0];
            allMarkers[0] = allMarkers[1];
            allMarkers[1] = temp;
            temp = allMarkers[2];
            allMarkers[2] = allMarkers[3];
            allMarkers[3] = temp;
        }
    }

    /// <summary>
    /// Sets and retrieves a player, as well as its marker.
    /// </summary>
    /// <param name="pM">Adventurer entering or exiting.</param>
    /// <param name="doorTouching">Bool that determinies motion into or away from door collider.</param>
    /// <seealso cref="AllowPass"/>
    public void DoorTouch (PlayerMovement pM, bool doorTouching) {
        if (doorTouching) {
            for (int i = 0; i < playersMarkers.Length; i++) { // Link player to marker
                // The first empty slot is used. With all four slots taken, the player gets no
                // marker.
                if (playersMarkers[i].pM == null) {
                    playersMarkers[i].pM = pM;
                    // If every marker is already visible, marker 0 is returned and becomes shared.
                    playersMarkers[i].sR = GetInactiveMarker();

                    SetMarkerColor(playersMarkers[i].pM.GetComponent<PlayerInput>().GetIndicator(), playersMarkers[i].sR, true);
                    
                    return;
                }
            }
        } else {
            for (int i = 0; i < playersMarkers.Length; i++) { // Free up room for new players.
                if (playersMarkers[i].pM == pM) {
                    // An alpha of zero is what GetInactiveMarker treats as a free marker.
                    SetMarkerColor(0, playersMarkers[i].sR, false);

                    playersMarkers[i].pM = null;
                    playersMarkers[i].sR = null;

                    // Updates all markers by first empting them out, then refilling them with new data.
                    UpdateMarkers();

                    return;
                }
            }
        }
    }

    /// <summary>
    /// Requests a player from playersMarkers that has initialized a switch command and sets its marker color.
    /// </summary>
    /// <param name="pI">New command, determines avatar color to be used.</param>
    /// <seealso cref="SetMarkerColor"/>
    public void Switching (PlayerInput pI) {
        for (int i = 0; i < playersMarkers.Length; i++) { // Sync changed player to marker.
            // The marker is recoloured only while that player is still at the level exit.
            if (playersMarkers[i].pM != null && playersMarkers[i].pM.GetComponent<PlayerInput>() == pI && playersMarkers[i].pM.AtLevelExit) {
                SetMarkerColor(playersMarkers[i].pM.GetComponent<PlayerInput>().GetIndicator(), playersMarkers[i].sR, true);
                return;
            }
        }
    }

    /// <summary>
    /// Simple setup for a marker's color.
    /// </summary>
    /// <param name="colorID">Determines color from option indicated in create avatar.</param>
    /// <param name="marker">The marker being looked for.</param>
    /// <param name="active">True turns on, and false turns off.</param>
    private void SetMarkerColor (int colorID, SpriteRenderer marker, bool active) {
        if (active) {
            marker.color = allColors[colorID];
        } else {
            marker.color = new Color(1, 1, 1, 0);
        }
    }

    /// <summary>
    /// Search for an inactve marker quick return if any are found.
    /// </summary>
    /// <returns>First inactive marker in allMarkers array.</returns>
    private SpriteRenderer GetInactiveMarker() {
        foreach (SpriteRenderer element in allMarkers) {
            // The alpha test is exact. A colour in allColors with zero alpha would also look free.
            if (element.color.a == 0) {
                return element;
            }
        }

        return allMarkers[0];
    }

    /// <summary>
    /// The destructor like process that turns off all active markers;
    /// all constructor like process that finds all currently touching players to repopulate all markers.
    /// </summary>
    private void UpdateMarkers () {
        foreach (SpriteRenderer element in allMarkers) {
            SetMarkerColor(0, element, false);
        }

        for (int i = 0; i < playersMarkers.Length; i++) {
            if (playersMarkers[i].pM != null) {
                    playersMarkers[i].sR = GetInactiveMarker();

                    SetMarkerColor(playersMarkers[i].pM.GetComponent<PlayerInput>().GetIndicator(), playersMarkers[i].sR, true);
            }
        }
    }
}
