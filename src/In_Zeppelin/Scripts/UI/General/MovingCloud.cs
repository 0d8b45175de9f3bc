/*
 * Moves the object to the right each frame at a speed scaled once by Logic.Random(0.5f, 1.5f).
 */
using UnityEngine.EventSystems;
using UnityEngine;


public class MovingCloud : MonoBehaviour
{
    private Vector3 speed = Vector3.right;

    private void Start()
    {
        speed *= Logic.Random(0.5f, 1.5f);
    }

    private void Update()
    {
        transform.position += speed * Time.deltaTime;
    }
}
