/*
 * A component that only stores a Path string, serialized for the Inspector.
 */
using UnityEngine;

namespace Unity.Components.Scene
{
    public class CopyTool : MonoBehaviour
    {
        public string Path;
    }
}
