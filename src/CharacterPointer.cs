/*
 * Component with no members that can be added through the Melneto component menu.
 */
using UnityEngine;

[AddComponentMenu("Melneto/Character Pointer")]
public class CharacterPointer : MonoBehaviour {

}
