/*
 * Maps a sound-effect name to a Resources prefab of the same name, instantiates it and returns the
 * new object; a name outside the fixed list returns null without loading anything.
 */
using UnityEngine;

public static class SFX {

  /// <summary>
  /// Matching is exact, case-sensitive string equality, so "jump" returns null; every matching call
  /// creates a fresh instance, and a listed name whose prefab is missing makes Instantiate fail
  /// instead of returning null.
  /// </summary>
  public static GameObject PlayAudio (string name) {
    if (name == "Morph")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Morph")));
    if (name == "Push")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Push")));
    if (name == "Bridge")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Bridge")));
    if (name == "Death")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Death")));
    if (name == "Jump")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Jump")));
    if (name == "JumpDown")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("JumpDown")));
    if (name == "Switch")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Switch")));
    if (name == "Heavy")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Heavy")));
    if (name == "Door")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("Door")));
    if (name == "DoorVictory")
      return (GameObject) (GameObject.Instantiate (Resources.Load ("DoorVictory")));

    return null;
  }
}
