using UnityEngine;

namespace DoctrineMod
{
    /// <summary>Fades a shield sphere's material in and out over its duration
    /// and tints it by the camera's distance from the sphere's surface.</summary>
    public sealed class NativeSphereViewFade : MonoBehaviour
    {
        public Material material; public Transform center; public float radius, duration;
        float age;
        void Update() { age += Time.deltaTime; }
        void OnWillRenderObject()
        {
            if(!material || !center || !Camera.current) return;
            float cameraDistance=Vector3.Distance(Camera.current.transform.position,center.position);
            // Goes from 0 when the camera is 15% inside the radius to 1 when it is 15% outside,
            // eased with SmoothStep.
            float inside=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(radius*.85f,radius*1.15f,cameraDistance));
            float tint=Mathf.Lerp(.12f,.42f,inside);
            // Fades in over 0.2 s and out over the last 0.3 s; past duration it clamps to 0.
            float envelope=Mathf.Min(Mathf.Clamp01(age/.2f),Mathf.Clamp01((duration-age)/.3f));
            material.SetFloat("_ExternalAlpha",envelope);
            material.SetFloat("_Boost",1f);
            material.SetColor("_TintColor",new Color(tint,tint,tint,1f));
        }
    }
}
