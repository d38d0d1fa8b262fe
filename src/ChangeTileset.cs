/*
 * Edit-mode component holding a detail flag, a tileset and folder choice, a string-to-string map
 * that starts empty, and a SwitchManager reference.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Editor/Change Tileset")]
[ExecuteInEditMode()]
public class ChangeTileset : MonoBehaviour {
    
    public bool        detail = false;

    enum FolderPath {Parts_Green, Parts_Red, Parts_Yellow};
    public enum Tileset {Green, Red, Yellow};

    Tileset            tile;
    FolderPath         folderPath;
    Dictionary<string, string>    prefabSprite = 
      new Dictionary<string, string>();
    SwitchManager sM;

}
