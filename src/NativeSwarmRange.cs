/*
 * Draws a range marker centred on its own transform. It has a yellow intersection sphere built
 * from the WarbannerWard IndicatorSphere mesh, and a lavender shell made from one particle of the
 * AffixEarthHealerBody Nova Sphere. The source assets are loaded on the first Start and kept in
 * statics for later instances. Each instance copies the materials and builds its own palette,
 * which OnDestroy releases. Start reads radius and duration from Plugin config once, and
 * LateUpdate then scales, spins and fades the pieces every frame.
 */
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DoctrineMod;

public sealed class NativeSwarmRange : MonoBehaviour
{
    private static Mesh nativeMesh;
    private static Material nativeMaterial;
    private static ParticleSystem nativeParticle;
    private Transform sphere;
    private ParticleSystem surface;
    private Material edgeMaterial;
    private Material surfaceMaterial;
    private Texture2D palette;
    /// <summary>
    /// Seconds since the first LateUpdate, driving spin, scroll and fade.
    /// </summary>
    private float age;
    /// <summary>
    /// Cached at Start, so a config change later does not resize a marker already shown.
    /// </summary>
    private float radius;

    private void Start()
    {
        if (!nativeMesh)
        {
            // WaitForCompletion blocks until loaded, and First throws if the named child is
            // absent.
            GameObject ward = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/WardOnLevel/WarbannerWard.prefab").WaitForCompletion();
            MeshRenderer wardSphere = ward.GetComponentsInChildren<MeshRenderer>(true).First(static r => r.name == "IndicatorSphere");
            nativeMesh = wardSphere.GetComponent<MeshFilter>().sharedMesh;
            nativeMaterial = wardSphere.sharedMaterial;

            GameObject healer = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/EliteEarth/AffixEarthHealerBody.prefab").WaitForCompletion();
            nativeParticle = healer.GetComponentsInChildren<ParticleSystem>(true).First(static p => p.name == "Nova Sphere");
        }

        // Copied so the tint and alpha changes leave the shared ward material untouched.
        edgeMaterial = new Material(nativeMaterial) { name = "DoctrineYellowIntersection" };
        edgeMaterial.SetColor("_TintColor", new Color(1f, 0.92f, 0.42f, 1f));
        edgeMaterial.SetFloat("_RimStrength", 0f);
        edgeMaterial.SetFloat("_IntersectionStrength", 2.8f);
        edgeMaterial.SetFloat("_Boost", 0.65f);
        sphere = new GameObject("DeliveranceNativeWarbannerSphere").transform;
        sphere.SetParent(transform, false);
        sphere.gameObject.AddComponent<MeshFilter>().sharedMesh = nativeMesh;
        var renderer = sphere.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = edgeMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        surface = Instantiate(nativeParticle, transform, false);
        surface.name = "DeliveranceNativeEarthNova";
        surface.transform.localPosition = Vector3.zero;
        surface.transform.localRotation = Quaternion.identity;
        surface.transform.localScale = Vector3.one;
        surface.gameObject.SetActive(true);
        // Disables behaviours copied with the prefab; NativeSphereViewFade is added afterwards and
        // stays enabled.
        foreach (var behaviour in surface.GetComponents<MonoBehaviour>()) behaviour.enabled = false;
        // Clears anything already emitted, so with maxParticles 1 the Emit below is the only
        // particle.
        surface.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var surfaceRenderer = surface.GetComponent<ParticleSystemRenderer>();
        surfaceMaterial = new Material(surfaceRenderer.sharedMaterial) { name = "DoctrineNativeLavenderShell" };
        surfaceRenderer.sharedMaterial = surfaceMaterial;
        surfaceRenderer.enabled = true;
        var fade = surface.gameObject.AddComponent<NativeSphereViewFade>();
        fade.material = surfaceMaterial;
        fade.center = transform;
        fade.radius = Plugin.SwarmRadius.Value;
        fade.duration = Plugin.SwarmDuration.Value;
        // Ramp of one fixed lavender whose alpha rises linearly from 0 at texel 0 to 0.18 at texel
        // 255, with texel 128 at about 0.09.
        palette = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "DoctrineLavenderRamp", wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[256];
        for (int i = 0; i < pixels.Length; i++)
        {
            float t = i / 255f;
            Color c = new Color(0.72f, 0.55f, 1f);
            c.a = 0.18f * t;
            pixels[i] = c;
        }
        palette.SetPixels(pixels);
        palette.Apply();
        surfaceMaterial.SetTexture("_RemapTex", palette);
        surfaceMaterial.SetColor("_TintColor", Color.white);
        surfaceMaterial.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
        surfaceMaterial.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
        surfaceMaterial.SetVector("_CutoffScroll", Vector4.zero);
        surfaceMaterial.SetFloat("_SrcBlendFloat", 5f);
        surfaceMaterial.SetFloat("_DstBlendFloat", 10f);
        surfaceMaterial.SetFloat("_RimStrength", 0.3f);
        surfaceMaterial.SetFloat("_RimPower", 2f);
        surfaceMaterial.SetFloat("_AlphaBoost", 0.2f);
        var main = surface.main;
        main.playOnAwake = false;
        main.loop = false;
        main.stopAction = ParticleSystemStopAction.None;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.startSpeed = 0f;
        main.startSize3D = false;
        main.startColor = Color.white;
        main.maxParticles = 1;
        // Duration plus one second, at least 1, so a duration of 5 gives a 6 second particle.
        main.startLifetime = Mathf.Max(1f, Plugin.SwarmDuration.Value + 1f);
        var emission = surface.emission;
        emission.enabled = false;
        var shape = surface.shape;
        shape.enabled = false;
        var sizeOverLifetime = surface.sizeOverLifetime;
        sizeOverLifetime.enabled = false;
        var colorOverLifetime = surface.colorOverLifetime;
        colorOverLifetime.enabled = false;
        var velocityOverLifetime = surface.velocityOverLifetime;
        velocityOverLifetime.enabled = false;
        radius = Plugin.SwarmRadius.Value;
        // Scales the mesh to span the radius, so radius 10 over an extent of 0.5 gives 20; the
        // 0.001 floor avoids dividing by zero.
        main.startSize = radius / Mathf.Max(0.001f, surfaceRenderer.mesh.bounds.extents.x);
        surface.Play();
        surface.Emit(1);
    }

    private void LateUpdate()
    {
        if (!sphere || !surface) return;
        age += Time.deltaTime;
        // Same rule as the particle size: radius divided by the mesh's half width on x.
        sphere.localScale = Vector3.one * (radius / Mathf.Max(0.001f, nativeMesh.bounds.extents.x));
        // Spins the shell 14 degrees per second about world up.
        surface.transform.rotation = Quaternion.Euler(0f, age * 14f, 0f);
        surfaceMaterial.SetTextureOffset("_Cloud1Tex", new Vector2(age * 0.04f, age * 0.02f));
        // Fades in over 0.2 s and out over the last 0.3 s; with duration 5, ages 0.1 and 4.85 both
        // give 0.5, and past 5 it is 0.
        float alpha = Mathf.Min(Mathf.Clamp01(age / 0.2f), Mathf.Clamp01((Plugin.SwarmDuration.Value - age) / 0.3f));
        edgeMaterial.SetFloat("_ExternalAlpha", alpha);
    }

    /// <summary>
    /// Only per-instance copies are destroyed, so the static source assets stay loaded for reuse.
    /// </summary>
    private void OnDestroy()
    {
        if (edgeMaterial) Destroy(edgeMaterial);
        if (surfaceMaterial) Destroy(surfaceMaterial);
        if (palette) Destroy(palette);
    }
}
