/*
 * Moves and scales the TestGizmo object that woke most recently through static setters, and the
 * editor forces its name back to TestGizmo.
 */
using UnityEngine;

public class TestGizmo : MonoBehaviour
{
	 static GameObject Instance;

	void OnValidate(){
		if (name != "TestGizmo") {
			name = "TestGizmo";
		}
	}

	public static Vector3 Position { set { Instance.transform.position = value; } }
	public static Vector3 Scale { set { Instance.transform.localScale = value; } }

	void Awake()
	{
		Instance = gameObject;
	}
}
