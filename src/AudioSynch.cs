/*
 * Keeps one object per uniqueName across scene loads; a later copy that finds an existing one
 * destroys itself.
 */
using UnityEngine;

[AddComponentMenu("Utility/Unique Named Audio Source")]
public class AudioSynch : MonoBehaviour
{
	public string uniqueName = "Jukebox";

	void Awake ()
	{
		if (GameObject.Find (uniqueName)) {
			Destroy (gameObject);
		} else {
			transform.name = uniqueName;
			DontDestroyOnLoad (gameObject);
		}
	}
}
