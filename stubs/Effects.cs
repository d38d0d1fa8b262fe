// Stand-ins for two image-effect packages the scripts reference: the outline effect
// (cakeslice.Outline) and the antialiasing camera effect (UnityStandardAssets.ImageEffects.Antialiasing).
// Nothing is drawn; the scripts only find them and switch them on and off.
using UnityEngine;

namespace cakeslice
{
    public class Outline : MonoBehaviour { }
}

namespace UnityStandardAssets.ImageEffects
{
    public class Antialiasing : MonoBehaviour { }
}
