// Stand-in for R2API's PrefabAPI: a prefab copy is an Instantiate clone kept under an inactive
// holder object, so its components do not run until Object.Instantiate copies it into the scene.
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        static GameObject holder;

        public static GameObject InstantiateClone(GameObject source, string name, bool registerNetwork)
        {
            if (!holder) { holder = new GameObject("PrefabAPI holder"); holder.SetActive(false); }
            GameObject clone = Object.Instantiate(source, holder.transform, false);
            clone.name = name;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }
}
