using UnityEngine;

/// <summary>
/// Holds only empty Unity callbacks; it has no behaviour yet.
/// </summary>
public class SYVEVOManusManager : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
