// Stand-in for the Unity engine's rendering components: renderers (skinned, line, sprite, particle), particle systems, animator, camera. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        Dictionary<string, object> block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        /// <summary>
        /// A null block throws here because properties.values is read, whereas Unity accepts null
        /// to clear the renderer's property block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, object>(properties.values);
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            if (block != null) foreach (var pair in block) properties.values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // Writes the current skinned pose into mesh, in this renderer's local space with its scale divided
        // out (drawn under the renderer's position, rotation and lossyScale it overlays the original).
        public void BakeMesh(Mesh mesh)
        {
            if (!sharedMesh) return;
            Vector3[] v = sharedMesh.vertices, n = sharedMesh.normals;
            BoneWeight[] w = sharedMesh.boneWeights;
            Matrix4x4[] bind = sharedMesh.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            // Unlike Unity, blend shapes and tangents are not baked, and when the weights do not
            // cover every vertex or there are no bones, the shared mesh's unskinned vertices and
            // normals are copied as they are.
            if (w.Length == v.Length && bones.Length > 0)
            {
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < skin.Length; b++)
                    skin[b] = toLocal * (bones[b] ? bones[b].localToWorldMatrix : Matrix4x4.identity) * (b < bind.Length ? bind[b] : Matrix4x4.identity);
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 p = Vector3.zero, d = Vector3.zero, source = v[i], normal = i < n.Length ? n[i] : Vector3.zero;
                    foreach (var (bone, weight) in new[] { (w[i].boneIndex0, w[i].weight0), (w[i].boneIndex1, w[i].weight1), (w[i].boneIndex2, w[i].weight2), (w[i].boneIndex3, w[i].weight3) })
                    {
                        if (weight == 0f || bone < 0 || bone >= skin.Length) continue;
                        p += skin[bone].MultiplyPoint3x4(source) * weight;
                        d += skin[bone].MultiplyVector(normal) * weight;
                    }
                    v[i] = p;
                    if (i < n.Length) n[i] = d.normalized;
                }
            }
            mesh.vertices = v; mesh.normals = n; mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetTriangles(sharedMesh.GetTriangles(s), s);
            mesh.RecalculateBounds();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) points[index] = position; }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    // Holds its settings; the module structs write straight through to the system, as in Unity.
    // Particles are only counted: Emit adds up to maxParticles, Stop with clear empties.
    public sealed class ParticleSystem : Component
    {
        bool playOnAwake = true, loop = true, startSize3D;
        int maxParticles = 1000;
        ParticleSystemStopAction stopAction;
        ParticleSystemSimulationSpace simulationSpace;
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        MinMaxCurve startSpeed = 5f, startLifetime = 5f, startSize = 1f;
        MinMaxGradient startColor = Color.white;
        // emission, shape, sizeOverLifetime, colorOverLifetime, velocityOverLifetime
        bool[] modules = { true, true, false, false, false };

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// withChildren is ignored, so child systems keep their state, while Unity stops them too.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        /// <summary>
        /// Particles never expire, so the count only falls when a stop clears it; in Unity
        /// particles die as their lifetime runs out.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(maxParticles, particleCount + count);

        public MainModule main => new MainModule(this);
        public Module emission => new Module(this, 0);
        public Module shape => new Module(this, 1);
        public Module sizeOverLifetime => new Module(this, 2);
        public Module colorOverLifetime => new Module(this, 3);
        public Module velocityOverLifetime => new Module(this, 4);

        /// <summary>
        /// Only a single constant is held; Unity's MinMaxCurve also has curve and
        /// random-between-two-constants modes.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        }

        // The modules src only switches on or off (Unity has a struct type per module).
        public struct Module
        {
            readonly ParticleSystem s; readonly int i;
            internal Module(ParticleSystem system, int index) { s = system; i = index; }
            public bool enabled { get => s.modules[i]; set => s.modules[i] = value; }
        }
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the layer and state names the controller has, for GetLayerIndex and HasState.
        public string[] layers = new string[0], states = new string[0];
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    // Nothing animates: the animator only answers what its controller declares.
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public int GetLayerIndex(string layerName) => runtimeAnimatorController ? Array.IndexOf(runtimeAnimatorController.layers, layerName) : -1;
        /// <summary>
        /// Any state the controller lists counts for every valid layer index, where Unity looks the
        /// state up in the given layer only.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) =>
            runtimeAnimatorController && layerIndex >= 0 && layerIndex < runtimeAnimatorController.layers.Length && runtimeAnimatorController.states.Any(s => StringToHash(s) == stateID);
        /// <summary>
        /// Empty body: no transition starts and no state changes, unlike Unity, which cross-fades
        /// to the given state.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) { }
        // FNV-1a: deterministic, like Unity's hash of the name.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera on an active object; set as current while OnWillRenderObject runs.
        public static Camera main => StandInEngine.objects.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c && c.enabled);
        public static Camera current { get; internal set; }
    }
}
