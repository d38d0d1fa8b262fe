using UnityEngine;

// Call method within the editor
[ExecuteInEditMode]
public class GridOrientation : MonoBehaviour
{
    private Vector2 currentPosition;
    private Vector3 currentScale;
    public bool offsetGridX, offsetGridY, ignoreGridX, ignoreGridY;
}
