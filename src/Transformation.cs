/*
 * Moves a character through four bodies in the cycle Jump, Weight, Bridge, Push and back to Jump.
 * One child body shows at a time, and the shown form is reported to the player's AirConsole
 * controller. morphMode holds the current form and lastMode the form before it in the cycle.
 * TransformNow(true) shows the body after morphMode and moves morphMode on to it, while
 * TransformNow(false) shows the body after lastMode. ChangeModeNow only moves the two fields
 * forward.
 */
using UnityEngine;

using NDream.AirConsole;

[AddComponentMenu("Goroons/Transformation")]
public class Transformation : MonoBehaviour
{
	[System.Serializable]
	public struct MorphBodies
	{
		public GameObject jump;
		public GameObject bridge;
		public GameObject weight;
		public GameObject push;
	}

	public enum MorphModes
	{
		Jump,
		Weight,
		Bridge,
		Push
	}

	PlayerMovement pMovement;
	PlayerInput pInput;

	public MorphBodies morphBody;
	/// <summary>
	/// Both start at Bridge, so the Awake call TransformNow(true) shows the push body and sets
	/// morphMode to Push.
	/// </summary>
	MorphModes morphMode = MorphModes.Bridge;
	MorphModes lastMode = MorphModes.Bridge;

	public MorphModes MorphMode { get { return morphMode; } }

	public bool IsHeavy {
		get {
			return morphMode == MorphModes.Weight;
		}
	}

	void Awake()
	{
		pMovement = GetComponent<PlayerMovement> ();
		pInput = GetComponent<PlayerInput> ();
		TransformNow (true);
	}

	/// <summary>
	/// Sets the transformation to its index accordingly.
	/// </summary>
	public void SetTransformation(int index)
	{
		// The index is taken in declaration order: Jump 0, Weight 1, Bridge 2, Push 3. lastMode is
		// set to the form before it, so that TransformNow(false) shows exactly this form. For
		// example, index 2 gives Bridge with lastMode Weight, and the Weight case turns on the
		// bridge body.
		morphMode = (MorphModes)index;
		switch(morphMode)
		{
		case MorphModes.Jump:
			lastMode = MorphModes.Push;
			break;
		case MorphModes.Weight:
			lastMode = MorphModes.Jump;
			break;
		case MorphModes.Bridge:
			lastMode = MorphModes.Weight;
			break;
		case MorphModes.Push:
			lastMode = MorphModes.Bridge;
			break;
		}

		TransformNow (false);
	}

	/// <summary>
	/// Sends the current morph of the player to their AirConsole controller.
	/// </summary>
	/// <param name="device_id">Device identifier.</param>
	/// <param name="game_id">Game identifier.</param>
	/// <param name="morph_name">Morph name.</param>
	public void OnMorphing(int device_id, string game_id, string morph_name)
	{
		if (AirConsole.instance != null) {
			// The property names come from the parameters, so the state carries device_id, game_id
			// and morph_name.
			var morphState = new { device_id, game_id, morph_name };
			AirConsole.instance.SetCustomDeviceState (morphState);
		}
	}

	/// <summary>
	/// Changes the mode immediately.
	/// </summary>
	public void ChangeModeNow()
	{
		// Leaving the bridge form detaches the bridge through PlayerMovement before the mode moves
		// on.
		if (morphMode == MorphModes.Bridge) {
			pMovement.DetachBridge ();
		}

		// Keeping lastMode one step behind lets a later TransformNow(false) show the new
		// morphMode.
		lastMode = morphMode;

		switch (morphMode) {
		case MorphModes.Jump:
			morphMode = MorphModes.Weight;
			break;
		case MorphModes.Weight:
			morphMode = MorphModes.Bridge;
			break;
		case MorphModes.Bridge:
			morphMode = MorphModes.Push;
			break;
		case MorphModes.Push:
			morphMode = MorphModes.Jump;
			break;
		}
	}

	/// <summary>
	/// Performs the transformation and switches the necessary assets.
	/// </summary>
	/// <param name="change">If set to <c>true</c> change mode at the end.</param>
	public void TransformNow(bool change = false)
	{
		// When change is false, the body is chosen from lastMode, whose successor is the form to
		// show.
		MorphModes currentMorphMode = morphMode;
		if (change == false) {
			currentMorphMode = lastMode;
		}

		// All four bodies are hidden first, so only the body picked below stays visible.
		morphBody.jump.SetActive (false);
		morphBody.weight.SetActive (false);
		morphBody.bridge.SetActive (false);
		morphBody.push.SetActive (false);

		switch (currentMorphMode) 
		{
		case MorphModes.Jump:
			if (change == true)
				morphMode = MorphModes.Weight;

			morphBody.weight.SetActive (true);
			// The controller receives its own names (heavy, bridge, strength, jump) rather than
			// the enum names.
			OnMorphing (pInput.GetACID (), pInput.GetIndicator ().ToString (), "heavy");
			break;
		case MorphModes.Weight:
			if (change == true)
				morphMode = MorphModes.Bridge;

			morphBody.bridge.SetActive (true);
			OnMorphing (pInput.GetACID (), pInput.GetIndicator ().ToString (), "bridge");
			break;
		case MorphModes.Bridge:
			if (change == true)
				morphMode = MorphModes.Push;

			morphBody.push.SetActive (true);
			OnMorphing (pInput.GetACID (), pInput.GetIndicator ().ToString (), "strength");
			break;
		case MorphModes.Push:
			if (change == true)
				morphMode = MorphModes.Jump;

			morphBody.jump.SetActive (true);
			OnMorphing (pInput.GetACID (), pInput.GetIndicator ().ToString (), "jump");
			break;
		}

		// SetMorph runs after every body switch, including the one from Awake.
		pMovement.SetMorph ();
	}
}
