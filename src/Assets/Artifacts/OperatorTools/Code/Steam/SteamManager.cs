/*
 * A stub: every instance destroys itself in Awake, and Initialized is always false.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    void Awake()
    {
        DestroyImmediate(gameObject);
    }

    public static bool Initialized => false;
}
