/*
 * Fills a row or column with copies of the first child so that their count matches the parent's
 * whole-number scale on the chosen axis, in the editor as well as in play mode. LateUpdate
 * compares the scale with the child count and calls ResizeChildren, which keeps only the first
 * child, clones it again and shrinks each copy to a share of the length, centred on this object.
 * UpdateMaterials copies the first child's shared material to every sprite.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TiledObject : MonoBehaviour {
	public enum OrientationTile{
		Horizontal,
		Vertical
	}

	public OrientationTile orientationTile;
	public bool updateChildrenMaterials = true;

	public float offsetVertical = 0;
	public bool activeOnPlaying;

	Transform tileChild;

	void OnEnable()
	{
		// Runs the layout check at once, so enabling the component updates the tiles without
		// waiting for a frame.
		LateUpdate ();
	}

	void LateUpdate()
	{
		// In play mode the component turns itself off unless activeOnPlaying is set, but the rest
		// of this pass still runs once.
		if (Application.isPlaying == true) {
			if (activeOnPlaying == false)
				enabled = false;
		}

		switch (orientationTile) {
		case OrientationTile.Horizontal:
			if (transform.parent.localScale.x % 1 == 0) {
				tileChild = transform.GetChild (0);

				// Length includes this transform itself, hence the minus one. For example, a
				// parent scale of 3 with two tiles gives 2 != 3, so the tiles are rebuilt.
				if (transform.GetComponentsInChildren<Transform> ().Length - 1 != transform.parent.localScale.x) {
					ResizeChildren ();
				}
			}
			break;
		case OrientationTile.Vertical:
			if (transform.parent.localScale.y % 1 == 0) {
				tileChild = transform.GetChild (0);

				if (transform.GetComponentsInChildren<Transform> ().Length - 1 != transform.parent.localScale.y) {
					ResizeChildren ();
				}
			}
			break;
		}

		if (transform.parent.localScale.x % 1 == 0) {
			tileChild = transform.GetChild (0);

			if (transform.GetComponentsInChildren<Transform> ().Length - 1 != transform.parent.localScale.x) {
				ResizeChildren ();
			}

		}

		if (updateChildrenMaterials) {
			UpdateMaterials ();
		}
	}

	void UpdateMaterials()
	{
		SpriteRenderer[] children = transform.GetComponentsInChildren<SpriteRenderer> ();
		Material mat = transform.GetChild (0).GetComponent<SpriteRenderer> ().sharedMaterial;

		foreach (SpriteRenderer child in children) {
			child.material = mat;
		}

		// Clearing the flag makes the material copy a single step until the flag is set again.
		updateChildrenMaterials = false;
	}

	void ResizeChildren()
	{
		Transform[] children = transform.GetComponentsInChildren<Transform> ();

		switch (orientationTile) {
		case OrientationTile.Horizontal:
			for (int i = 2; i < children.Length; i++) {
				DestroyImmediate (children [i].gameObject);
			}

			// Starts at 1 because the kept first child already counts as one tile, so a scale of 3
			// adds two clones.
			for (int i = 1; i < transform.parent.localScale.x; i++) {
				Instantiate (tileChild, transform);
			}

			children = transform.GetComponentsInChildren<Transform> ();
			for (int i = 1; i < children.Length; i++) {
				children [i].localScale = new Vector3 (1 / (float)(children.Length - 1), children [i].localScale.y, children [i].localScale.z );
				// The x position works out to (Length/2 - i) tile widths. With three tiles, Length
				// is 4 and the width is 1/3, giving positions 1/3, 0 and -1/3.
				children [i].localPosition = new Vector2 ( ((((float)children.Length / 2) - i) * 0.5f) * (children [i].localScale.x * 2), children [i].localPosition.y);
			}
			break;
		case OrientationTile.Vertical:
			for (int i = 2; i < children.Length; i++) {
				DestroyImmediate (children [i].gameObject);
			}

			for (int i = 1; i < transform.parent.localScale.y; i++) {
				Instantiate (tileChild, transform);
			}

			children = transform.GetComponentsInChildren<Transform> ();
			for (int i = 1; i < children.Length; i++) {
				children [i].localScale = new Vector3 (children [i].localScale.x, 1 / (float)(children.Length - 1), children [i].localScale.z );
				// offsetVertical moves every tile by that many tile heights, because the 0.5 and
				// the 2 cancel out.
				children [i].localPosition = new Vector2 (children[i].localPosition.x, ((((float)children.Length / 2) - i + offsetVertical) * 0.5f) * (children [i].localScale.y * 2) );
			}
			break;
		}
	}
}
