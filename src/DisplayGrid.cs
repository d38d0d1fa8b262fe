/*
 * Draws an editor-only grid with GL lines after the camera renders, using the assigned material
 * and color.
 */
using UnityEngine;

[AddComponentMenu("Utility/OnScreen Grid")]
[RequireComponent(typeof(Camera))]
[ExecuteInEditMode]
public class DisplayGrid : MonoBehaviour
{
  public bool showGrid = true;

  [Header("Wireframe Material")]
  public Material mat;
  public Color gridColor = Color.black;

  private void OnPostRender()
  {
    if (!mat) {
      Debug.LogError("Please Assign a material on the inspector");
      return;
    }

    if (showGrid && !Application.isPlaying) { // We show in the editor if we want to and when not playing.
      mat.SetPass(0);
      GL.Begin(GL.LINES);
      GL.Color(gridColor);
      // i from -1 to 13 gives 15 horizontal lines at y = -0.5 to 13.5, the edges of unit cells
      // centred on integer coordinates.
      for (var i = -1; i < 14; i++)
      {
        GL.Vertex3(-0.5f, i + 0.5f, 0f);
        GL.Vertex3(24.5f, i + 0.5f, 0f);
      }

      // Likewise 26 vertical lines at x = -0.5 to 24.5.
      for (var i = -1; i < 25; i++)
      {
        GL.Vertex3(i + 0.5f, -0.5f, 0f);
        GL.Vertex3(i + 0.5f, 13.5f, 0f);
      }
      GL.End();
    }
  }
}
