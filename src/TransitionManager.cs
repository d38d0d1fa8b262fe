/*
 * Fades a full-screen image in when the scene starts and out before loading another scene. FadeOut
 * makes the image opaque over duration seconds, then loads a scene by name, otherwise by build
 * index, otherwise index 1. The fadingOut flag ignores further FadeOut calls once a fade-out has
 * begun.
 */
using UnityEngine;
using System.Collections;

using UnityEngine.SceneManagement;
using UnityEngine.UI;

[AddComponentMenu("System/Transition Manager")]
public class TransitionManager : MonoBehaviour
{
	public Image fadeImage;
	bool fadingOut = false;

	float fadingIn = 0;

	public float FadingIn { set { fadingIn = value; } }

	void Start()
	{
		transform.name = "CanvasFade";
		FadeIn (0.5f);
	}

	void FadeIn(float duration = 0.5f)
	{
		StartCoroutine (FadeInNow (duration));
	}

	IEnumerator FadeInNow(float duration)
	{
		Color colour = fadeImage.color;
		// fadingIn raises the starting alpha above 1, which holds the image fully opaque for
		// longer. For example, 0.5 with a duration of 0.5 adds about 0.25 s before any change
		// shows.
		colour.a = 1 + fadingIn;
		fadeImage.color = colour;

		while (colour.a > 0) {
			// Dividing deltaTime by duration takes alpha from 1 to 0 in about duration seconds at
			// any frame rate.
			colour.a -= Time.deltaTime / duration;
			fadeImage.color = colour;

			yield return new WaitForEndOfFrame ();
		}

		colour.a = 0;
		fadeImage.color = colour;
	}

	public void FadeOut(string levelName = null, int levelToLoad = -1, float duration = 0.5f)
	{
		StartCoroutine (FadeOutNow (levelName, levelToLoad, duration));
	}

	IEnumerator FadeOutNow(string levelName, int levelToLoad, float duration)
	{
		if (fadingOut == true) {
			yield break;
		}

		fadingOut = true;

		Color colour = fadeImage.color;
		colour.a = 0;
		fadeImage.color = colour;

		while (colour.a < 1) {
			colour.a += Time.deltaTime / duration;
			fadeImage.color = colour;
			yield return new WaitForEndOfFrame ();
		}

		colour.a = 1;
		fadeImage.color = colour;

		if (levelName != null) {
			SceneManager.LoadScene (levelName);
		} else if (levelToLoad >= 0) {
			SceneManager.LoadScene (levelToLoad);
		} else {
			SceneManager.LoadScene (1);
		}
	}
}
