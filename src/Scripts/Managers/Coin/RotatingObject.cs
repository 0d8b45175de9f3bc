/*
 * Spins the object by Eulers degrees per second, independent of frame rate.
 */
using UnityEngine;

public class RotatingObject : MonoBehaviour
{
    public Vector3 Eulers;

    public void Update()
    {
        transform.Rotate(Eulers * Time.deltaTime);
    }
}
