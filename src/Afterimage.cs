/*
 * Spawns fading translucent copies of a character's current pose. Create bakes each enabled
 * skinned renderer into its own mesh at that renderer's world transform. Update then lowers the
 * alpha linearly over MomentumDamage.EchoLifetime, after which the copy is pooled or destroyed.
 * Pooled copies keep their child renderers and meshes, so reuse overwrites those slots in order.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DoctrineMod {
public sealed class Afterimage : MonoBehaviour {
    static readonly Queue<Afterimage> pool = new Queue<Afterimage>();
    static Material ghostMaterial;
    float age;
    readonly List<Mesh> meshes = new List<Mesh>();
    readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

    public static void Create(CharacterModel model) {
        if (Application.isBatchMode || !model || model.invisibilityCount > 0) return;
        if (!ghostMaterial) {
            ghostMaterial = new Material(DoctrineVFX.Material(new Color(0.55f, 0.08f, 1f, 0.35f)));
            ghostMaterial.DisableKeyword("VERTEXCOLOR");
        }
        Afterimage after = null;
        while (pool.Count > 0 && !after) after = pool.Dequeue();
        if (!after)
            after = new GameObject("DoctrineMomentumAfterimage").AddComponent<Afterimage>();
        after.age = 0f;
        int index = 0;
        foreach (var info in model.baseRendererInfos) {
            var skinned = info.renderer as SkinnedMeshRenderer;
            if (!skinned || !skinned.enabled) continue;
            // Slots grow only when this copy has fewer than needed; a reused copy keeps its
            // earlier slots.
            if (index >= after.meshes.Count) {
                var holder = new GameObject("DoctrineBakedSilhouette");
                holder.transform.SetParent(after.transform, false);
                var mesh = new Mesh();
                mesh.MarkDynamic();
                after.meshes.Add(mesh);
                holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = holder.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = ghostMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                after.renderers.Add(renderer);
            }
            var output = after.renderers[index];
            output.gameObject.SetActive(true);
            output.transform.position = skinned.transform.position; output.transform.rotation = skinned.transform.rotation;
            // The afterimage root is never moved or scaled here, so setting local scale to the
            // source's world scale reproduces its size.
            output.transform.localScale = skinned.transform.lossyScale;
            skinned.BakeMesh(after.meshes[index]); index++;
        }
        // Hides slots left over from an earlier, larger model.
        for (int i = index; i < after.renderers.Count; i++) after.renderers[i].gameObject.SetActive(false);
        after.ApplyAlpha(1f);
        after.gameObject.SetActive(true);
    }
    void ApplyAlpha(float alpha) {
        block.SetColor("_TintColor", new Color(0.5f, 0.035f, 1f, 0.3f * alpha));
        block.SetColor("_Color", new Color(0.5f, 0.035f, 1f, 0.3f * alpha));
        foreach (var renderer in renderers) renderer.SetPropertyBlock(block);
    }
    void Update() {
        // Example: at half the lifetime alpha is 0.5, so the tint alpha becomes 0.15; past the
        // lifetime it clamps to 0.
        age += Time.deltaTime; ApplyAlpha(Mathf.Clamp01(1f - age / MomentumDamage.EchoLifetime));
        if (age >= MomentumDamage.EchoLifetime) {
            if (pool.Count < 32) { gameObject.SetActive(false); pool.Enqueue(this); }
            else Destroy(gameObject);
        }
    }
    /// <summary>
    /// Baked meshes are created at runtime for each copy, so they are freed along with it.
    /// </summary>
    void OnDestroy() { foreach (var mesh in meshes) if (mesh) Destroy(mesh); }
}

}
