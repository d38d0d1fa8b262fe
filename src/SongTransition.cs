using UnityEngine;
using System.Collections;

[AddComponentMenu ("Utility/Song Transition With Volume Fade")]
public class SongTransition : MonoBehaviour {
  // system variables
  AudioSource audioS;
  /// <summary>
  /// Captured once in Awake; the fades scale it by AudioCheck.VolumeMusic.
  /// </summary>
  float originalVolume;
  /// <summary>
  /// Empty means nothing has played yet, so the first song starts at once without fading out.
  /// </summary>
  string lastName = string.Empty;

  void Awake () {
    // get audio source
    audioS = GetComponent <AudioSource> ();
    // save original volume
    originalVolume = audioS.volume;
  }

  /// <summary>
  /// A repeat of the current name is ignored. "Stop" fades out and stops instead of loading a
  /// prefab.
  /// </summary>
  public void TransitionEffect (string songPrefabName, float duration = 1f) {
    // if is already playing this song, return
    if (lastName == songPrefabName) return;
    // start the transition
    StartCoroutine (TransitionSystem (songPrefabName, duration));
  }

  /// <summary>
  /// Fade out over half the duration, swap clips, then fade in over the other half; a duration of 1
  /// gives 0.5 s each. The new prefab is only used for its clip and is destroyed afterwards.
  /// </summary>
  private IEnumerator TransitionSystem (string songPrefabName, float duration = 1f) {
    // start time of the fade
    float initialTime = Time.time;
    // fading control
    bool fadingOut = true;
    // transiton control
    bool transition = true;
    // default game object
    GameObject gO = null;
    // if is not stop command
    if (songPrefabName != "Stop") {
      // instantiate new audio source
      gO = (GameObject) (GameObject.Instantiate (Resources.Load (songPrefabName)));
      // dont destroy
      GameObject.DontDestroyOnLoad (gO);
    }
    // if last name is empty and a song was asked for
    if (lastName == string.Empty && songPrefabName != "Stop") {
      // not fading out
      fadingOut = false;
      // stop music
      audioS.Stop ();
      // set clip to new audioSource
      audioS.clip = gO.GetComponent <AudioSource> ().clip;
      // play
      audioS.Play ();
      // destroy new gameobject
      Destroy (gO);
    }
    // update name
    lastName = songPrefabName;
    // if have audio check, disable it
    if (GetComponent <AudioCheck> ()) {
      // AudioCheck stays off during the fade so it does not overwrite the volume set here, and it
      // is re-enabled at the end.
      GetComponent <AudioCheck> ().enabled = false;
    }
    // while not transit
    while (transition) {
      // if a later transition has taken over, give way to it and drop the unused prefab
      if (lastName != songPrefabName) {
        if (gO) Destroy (gO);
        yield break;
      }
      // if is fading out
      if (fadingOut) {
        // get percentage
        float percentage = (Time.time - initialTime) / (duration / 2);
        // get volume
        audioS.volume = Mathf.Lerp (originalVolume * AudioCheck.VolumeMusic, 0, percentage);
        // if finish
        if (percentage >= 1) {
          // if is stop
          if (songPrefabName == "Stop") {
            // just stop the song
            audioS.Stop ();
          } else {
            // stop song
            audioS.Stop ();
            // set clip to new audio source
            audioS.clip = gO.GetComponent <AudioSource> ().clip;
            // play new music
            audioS.Play ();
            // destroy
            Destroy (gO);
          }
          // reset timer
          initialTime = Time.time;
          // finish fading out
          fadingOut = false;
        }
      } else {
        // get percentage
        float percentage = (Time.time - initialTime) / (duration / 2);
        // get volume
        audioS.volume = Mathf.Lerp (0, originalVolume * AudioCheck.VolumeMusic, percentage);
        // if finish
        if (percentage >= 1) {
          // continue music
          transition = false;
        }
      }
      // wait
      yield return new WaitForEndOfFrame ();
    }
    // if have audio check, enable it
    if (GetComponent <AudioCheck> ()) {
      GetComponent <AudioCheck> ().enabled = true;
    }
  }
}
