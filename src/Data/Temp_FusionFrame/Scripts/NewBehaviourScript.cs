using UnityEngine;

public class NewBehaviourScript : MonoBehaviour
{
    /// <summary>
    /// Both Unity callbacks are empty, so this component adds no behaviour.
    /// </summary>
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
