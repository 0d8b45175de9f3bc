/*
 * A MonoBehaviour whose Start and Update bodies are empty, so it adds no behaviour.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class HoverTradeInfluenceProgressBarHelper : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
