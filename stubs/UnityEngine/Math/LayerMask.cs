// Stand-in for the Unity engine (headless): layer bit mask.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) { return mask.value; }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m;
            m.value = intVal;
            return m;
        }
    }
}
