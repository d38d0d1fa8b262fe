using UnityEngine;

[AddComponentMenu("Utility/Random Offset Value for Animator")]
public class RandomOffset : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Gives each animator its own phase so identical objects don't animate in lockstep.
        GetComponent<Animator>().SetFloat("randomOffset", Random.value);   
    }
}
