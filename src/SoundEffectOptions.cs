using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Integer Random.Range excludes the maximum, so any index from 0 to Count-1 can be picked. The
/// list must not be empty.
/// </summary>
[AddComponentMenu ("Utility/Sound Effect Options")]
public class SoundEffectOptions : MonoBehaviour {
  // list of optionas
  public List <AudioClip> options = new List <AudioClip> ();

  // Use this for initialization
  void Awake () {
    // get audio source
    var audioS = GetComponent <AudioSource> ();
    // get clip
    audioS.clip = options [Random.Range (0, options.Count)];
    // play
    audioS.Play ();
    // destroy this
    GameObject.Destroy (this);
  }
}
