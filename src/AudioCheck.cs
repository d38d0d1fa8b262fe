/*
 * Scales an AudioSource's volume by a shared static multiplier, VolumeMusic or VolumeSound as
 * chosen by isMusic. Awake stores the inspector volume as the base, and Update reapplies base
 * times multiplier whenever the two differ.
 */
using UnityEngine;

[AddComponentMenu("Utility/Check Audio Permission")]
public class AudioCheck : MonoBehaviour
{
	public bool isMusic;

	AudioSource aS;

	float oldVolume = 0;

	public float Volume { get { return oldVolume; } set { oldVolume = value; } }

	public static float VolumeSound = 1;
	public static float VolumeMusic = 1;

	void Awake()
	{
		aS = GetComponent<AudioSource> ();
		oldVolume = aS.volume;

		if (isMusic == false) {
			if (VolumeSound == 0) {
				// A sound object created while VolumeSound is 0 is destroyed rather than muted.
				Destroy (gameObject);
			} else {
				aS.volume = oldVolume * VolumeSound;
			}
		} else {
			aS.volume = oldVolume * VolumeMusic;
		}
	}

	void Start()
	{
		if (isMusic == true) {
			AllowMusic ();
		}
	}

	void Update()
	{
		if (isMusic == true) {
			if (aS.volume != oldVolume * VolumeMusic) {
				aS.volume = oldVolume * VolumeMusic;
			}
		} else {
			if (aS.volume != oldVolume * VolumeSound) {
				aS.volume = oldVolume * VolumeSound;
			}
		}
	}


	public void AllowMusic()
	{
		aS.volume = oldVolume * VolumeMusic;
	}
}
