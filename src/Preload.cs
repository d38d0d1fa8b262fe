/*
 * Sets both volumes to full on wake, then on start cues a song through any Jukebox object and
 * loads build scene 1.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

[AddComponentMenu("System/Pre Load")]
public class Preload : MonoBehaviour
{
    private void Awake()
    {
        AudioCheck.VolumeMusic = 1f;
        AudioCheck.VolumeSound = 1f;
    }
    private void Start()
    {
        // Without an object named Jukebox, the scene still loads with no song change.
        if (GameObject.Find("Jukebox"))
            GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Song01", 1f);
        SceneManager.LoadScene(1);
    }
}
