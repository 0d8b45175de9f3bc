/*
 * Gives each listed object and its children a random mesh, or scatters the children around this
 * object within a band of radii.
 */
using UnityEngine;

namespace Unity.Components.Scene
{
    public class Randomizator : MonoBehaviour
    {
        public float MinRadius = 1;
        public float MaxRadius = 1;
        public GameObject[] Objects;
        public Mesh[] Meshes;


        public void Randomize()
        {
            int count = 0;
            foreach (GameObject o in Objects)
            {
                SetRandomMesh(o.transform);
                count++;

                foreach (Transform child in o.transform.GetChildren())
                {
                    SetRandomMesh(child);
                    count++;
                }
            }
        }

        public void RandomizeInsideSphere()
        {
            foreach (GameObject o in Objects)
            {
                // Only the children move; the listed objects themselves stay where they are.
                foreach (Transform child in o.transform.GetChildren())
                {
                    Vector3 pos = Random.insideUnitSphere;
                    // The direction is random and the distance is uniform between the radii. For
                    // example, MinRadius 1, MaxRadius 3 and Random.value 0.5 give a point 2 units
                    // from this object.
                    Vector3 target = transform.position + pos.normalized * (MinRadius + (MaxRadius - MinRadius) * Random.value);
                    child.position = target;
                }
            }
        }
        void SetRandomMesh(Transform t)
        {
            if (t == null)
                return;

            // Transforms without a MeshFilter are left unchanged.
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf != null)
            {
                mf.mesh = Meshes[Logic.Random(0, Meshes.Length)];
            }
        }
    }
}
