/*
 * Keeps one object per tag across scene loads; later copies destroy themselves during Awake.
 */
using UnityEngine;

public class DestroyIfDuplicateObject : MonoBehaviour
{
    void Awake()
    {
        if (GameObject.FindGameObjectsWithTag(gameObject.tag).Length > 1)
        {
            DestroyImmediate(gameObject);
            return;
        }

        DontDestroyOnLoad(gameObject);
    }
}
