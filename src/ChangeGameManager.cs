/*
 * Drives the shared music and sound volumes and Time.timeScale from AirConsole events: both
 * volumes are muted until onReady, which restores full volume and normal time, and onGameEnd mutes
 * and pauses again.
 */
using NDream.AirConsole;

using UnityEngine;

public class ChangeGameManager : MonoBehaviour {
  // Start is called before the first frame update
  void Start () {
    AudioCheck.VolumeMusic = 0;
    AudioCheck.VolumeSound = 0;

    // Without an AirConsole instance nothing subscribes, so both volumes stay at 0.
    if (AirConsole.instance != null) {
      AirConsole.instance.onReady += OnReady;
      AirConsole.instance.onGameEnd += OnGameEnd;
    }
  }

  private void OnReady(string code) {
    AudioCheck.VolumeMusic = 1f;
    AudioCheck.VolumeSound = 1f;
    Time.timeScale = 1;
  }

  private void OnGameEnd() {
    AudioCheck.VolumeMusic = 0f;
    AudioCheck.VolumeSound = 0f;
    Time.timeScale = 0;
  }

  void OnDestroy() {
    if (AirConsole.instance != null) {
      AirConsole.instance.onReady -= OnReady;
      AirConsole.instance.onGameEnd -= OnGameEnd;
    }
  }
}
