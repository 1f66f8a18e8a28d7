/*
 * Builds the character's visuals at runtime. Icons and tiling textures are loaded from PNG files
 * beside the assembly. BuildModel adds anchor bones to the existing rig, generates geometry
 * through MeshMaker and TailoredModel, and splits it into one skinned renderer per material, which
 * become the model's renderer infos and its single skin. Drone materials and mesh, the beam
 * material and the sphere mesh are static caches built on first use and shared by every later
 * caller. SparkMesh returns the sphere that BuildModel assigns, so it is null until BuildModel has
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DoctrineMod {
static class Art {
    static readonly Color Pink = new Color(1f, .015f, .35f);
    static Material beamMaterial, droneGold, dronePink, droneBlack;
    static Mesh droneWing, cube, sphere, cylinder;
    /// <summary>
    /// Keyed by file name, so each texture file is read at most once.
    /// </summary>
    static readonly Dictionary<string, Texture2D> surfaces = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Returns seven sprites in this fixed order; BuildModel uses index 5 as the skin icon. A
    /// missing file gives a solid dark 256x256 fill; LoadImage resizes the texture to the PNG's own
    /// size.
    /// </summary>
    internal static Sprite[] LoadIcons() {
        var folder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        return new[] { "scepter", "infuse", "drones", "momentum", "deliverance", "portrait", "passive" }.Select(name => {
            var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            var path = Path.Combine(folder, name + ".png");
            if (File.Exists(path)) texture.LoadImage(File.ReadAllBytes(path));
            else {
                for (int y=0;y<256;y++) for (int x=0;x<256;x++) texture.SetPixel(x,y,new Color(.2f,.02f,.09f));
                texture.Apply();
            }
            texture.name="Doctrine"+name;
            return Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f));
        }).ToArray();
    }

    /// <summary>
    /// The mesh of a built-in primitive is a shared asset, so it stays valid after the temporary
    /// object is destroyed.
    /// </summary>
    static Mesh PrimitiveMesh(PrimitiveType type) {
        var temporary=GameObject.CreatePrimitive(type); var mesh=temporary.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.DestroyImmediate(temporary); return mesh;
    }

    /// <summary>
    /// Copies the original and sets its colour; emission equals the colour when glow is true and is
    /// black otherwise. White textures leave the colour alone to define the surface, and each
    /// optional property is set only if the shader exposes it.
    /// </summary>
    static Material Mat(Material original, Color color, bool glow) {
        var material=new Material(original); material.name="DoctrineMaterial"; material.SetColor("_Color",color);
        material.SetColor("_EmColor",glow?color:Color.black);
        if(material.HasProperty("_MainTex"))material.SetTexture("_MainTex",Texture2D.whiteTexture);
        if(material.HasProperty("_EmTex"))material.SetTexture("_EmTex",Texture2D.whiteTexture);
        if(material.HasProperty("_EmPower"))material.SetFloat("_EmPower",glow?2f:0f);
        if(material.HasProperty("_NormalStrength"))material.SetFloat("_NormalStrength",0f);
        if(material.HasProperty("_DiffuseBoost"))material.SetFloat("_DiffuseBoost",.8f);
        if(material.HasProperty("_RimStrength"))material.SetFloat("_RimStrength",.15f);
        if(material.HasProperty("_SpecularColor"))material.SetColor("_SpecularColor",new Color(.18f,.16f,.14f));
        if(material.HasProperty("_SpecularTint"))material.SetColor("_SpecularTint",new Color(.6f,.58f,.54f));
        if(material.HasProperty("_SpecularExponent"))material.SetFloat("_SpecularExponent",24f);
        return material;
    }

    /// <summary>
    /// If the file is absent, the new texture is still cached, with no image loaded into it. Repeat
    /// wrap and mipmaps let the texture tile across large surfaces.
    /// </summary>
    static Texture2D SurfaceTexture(string name) {
        if(surfaces.TryGetValue(name,out var existing)) return existing;
        var path=Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),"textures",name+".png");
        var texture=new Texture2D(1024,1024,TextureFormat.RGB24,true);
        if(File.Exists(path)) texture.LoadImage(File.ReadAllBytes(path));
        texture.wrapMode=TextureWrapMode.Repeat; texture.filterMode=FilterMode.Trilinear; texture.anisoLevel=2; texture.name="Doctrine"+name;
        surfaces[name]=texture;
        return texture;
    }

    /// <summary>
    /// The order matters: extra bones must be appended before MeshMaker receives the array, and the
    /// original renderers are hidden before the new ones are added, so the new ones stay visible.
    /// </summary>
    internal static void BuildModel(CharacterModel model, bool display = false) {
        var animator=model.GetComponent<Animator>();
        if(animator){
            // WaitForCompletion blocks until the controller is loaded. AlwaysAnimate keeps the
            // bones posed while the model is off screen.
            animator.runtimeAnimatorController=Addressables.LoadAssetAsync<RuntimeAnimatorController>("RoR2/Base/Commando/animCommando.controller").WaitForCompletion();
            animator.cullingMode=AnimatorCullingMode.AlwaysAnimate; animator.enabled=true;
            if(!animator.runtimeAnimatorController)throw new InvalidOperationException("Failed to load Doctrine animation controller.");
            Plugin.Log("Doctrine animator "+animator.runtimeAnimatorController.name+", display="+display);
        }
        cube=PrimitiveMesh(PrimitiveType.Cube); sphere=ModelGeometry.Sphere(); cylinder=PrimitiveMesh(PrimitiveType.Cylinder);
        var current=model.GetComponentInChildren<SkinnedMeshRenderer>(); if(!current)throw new InvalidOperationException("Survivor rig has no skinned mesh.");
        // The rig needs bones named "chest", "hand.l" and "hand.r"; First throws when one is
        // missing.
        var bones=current.bones.ToList(); var chest=bones.First(b=>b.name=="chest");
        // Cape anchors sit 0.22 to each side, 0.16 up and 0.16 back from the chest.
        // TransformVector applies the model's rotation and scale to that offset. Appending keeps
        // every existing bone index unchanged.
        foreach(var side in new[]{-1,1}){var cape=new GameObject(side<0?"DoctrineCapeL":"DoctrineCapeR").transform;cape.SetParent(chest,false);cape.position=chest.position+model.transform.TransformVector(new Vector3(side*.22f,.16f,-.16f));cape.rotation=model.transform.rotation;bones.Add(cape);}
        // Mid and hem anchors hang 0.35 and 0.75 below the chest and 0.21 behind it.
        foreach(var name in new[]{"DoctrineCapeMid","DoctrineCapeHem"}){var part=new GameObject(name).transform;part.SetParent(chest,false);part.position=chest.position+model.transform.TransformVector(new Vector3(0,name=="DoctrineCapeMid"?-.35f:-.75f,-.21f));part.rotation=model.transform.rotation;bones.Add(part);}
        // The right hand gets the staff grip that the scepter tip is attached to later; the left
        // hand gets a second grip.
        foreach(var side in new[]{"l","r"}){var hand=new GameObject(side=="r"?"DoctrineStaffGrip":"DoctrineLeftGrip").transform;var source=bones.First(b=>b.name=="hand."+side);hand.SetParent(source,false);hand.position=source.position+model.transform.TransformVector(new Vector3(0,-.075f,.025f));hand.rotation=model.transform.rotation;bones.Add(hand);}
        var boneArray=bones.ToArray();
        Plugin.Log("Doctrine rig bones: "+string.Join(",",boneArray.Select(b=>b.name).ToArray()));
        var shader=Shader.Find("Hopoo Games/Deferred/Standard"); if(!shader)throw new InvalidOperationException("No supported character shader is loaded.");
        // Falls back to a loaded base-game material when the rig's renderer has none, and to a
        // bare shader material only if both are missing.
        var baseMaterial=current.sharedMaterial; if(!baseMaterial)baseMaterial=Addressables.LoadAssetAsync<Material>("RoR2/Base/Commando/matCommandoDualies.mat").WaitForCompletion();
        var template=baseMaterial?new Material(baseMaterial):new Material(shader); Plugin.Log("Doctrine shader: "+template.shader.name);
        // The array index is the submesh slot: 0 and 6 get the cloth texture, 1 and 7 the metal
        // settings, and 2 is the only glowing one. Renderer 0 also becomes the model's main
        // skinned renderer.
        var materials=new[]{Mat(template,new Color(.07f,.06f,.08f),false),Mat(template,new Color(.65f,.45f,.20f),false),Mat(template,Pink,true),Mat(template,new Color(.31f,.17f,.12f),false),Mat(template,new Color(.85f,.81f,.70f),false),Mat(template,new Color(.035f,.022f,.020f),false),Mat(template,new Color(.8f,.055f,.4f),false),Mat(template,new Color(.48f,.32f,.14f),false)};
        var maker=new MeshMaker(model.transform,boneArray);
        var headBone=maker.Find("head");
        // The head position is read before the geometry is generated. It is then lowered by 0.09
        // and passed with the scale (0.94, 0.88, 0.94) to resize the head geometry.
        var headPosition=maker.Position(headBone);
        TailoredModel.Build(maker,boneArray,sphere,cube,display);
        maker.ResizeBoneGeometry(headBone,headPosition+Vector3.down*.09f,new Vector3(.94f,.88f,.94f));
        for(int m=0;m<materials.Length;m++){
            if(m==0||m==6){materials[m].SetTexture("_MainTex",SurfaceTexture("cloth"));if(materials[m].HasProperty("_SpecularStrength"))materials[m].SetFloat("_SpecularStrength",.08f);}
            // Metal slots force specular highlights with a warm tint; slot 1 is slightly stronger
            // than slot 7 (0.55 against 0.45).
            if(m==1||m==7){materials[m].SetTexture("_MainTex",SurfaceTexture("metal"));materials[m].EnableKeyword("FORCE_SPEC");materials[m].SetFloat("_ForceSpecOn",1f);materials[m].SetFloat("_SpecularStrength",m==1?.55f:.45f);materials[m].SetFloat("_SpecularExponent",m==1?4f:3.5f);materials[m].SetColor("_SpecularTint",new Color(.85f,.73f,.52f));if(materials[m].HasProperty("_Smoothness"))materials[m].SetFloat("_Smoothness",.55f);materials[m].SetFloat("_RimStrength",.3f);}
            if(m==2&&materials[m].HasProperty("_EmPower"))materials[m].SetFloat("_EmPower",.8f);
        }
        // The tip is placed 0.55 above the grip in model space and parented to the grip bone, so
        // it follows the staff as it animates.
        var gripTransform=boneArray[maker.Find("doctrinestaffgrip")]; var tip=new GameObject("DoctrineScepterTip"); tip.transform.SetParent(gripTransform,false); tip.transform.position=model.transform.TransformPoint(maker.Position(maker.Find("doctrinestaffgrip"))+Vector3.up*.55f);
        // The combined mesh holds one submesh per material, which Compact later pulls out one at a
        // time.
        var combined=maker.Finish(materials.Length);
        foreach(var child in model.GetComponentsInChildren<Renderer>())if(child is SkinnedMeshRenderer||child is MeshRenderer)child.enabled=false;
        var renderers=new CharacterModel.RendererInfo[materials.Length]; var meshes=new SkinDefParams.MeshReplacement[materials.Length];
        for(int m=0;m<materials.Length;m++){
            var submesh=ModelGeometry.Compact(combined,m);
            var renderObject=new GameObject("DoctrineOriginalModel"+m); renderObject.transform.SetParent(model.transform,false);
            // Fixed 6-unit bounds centred one unit up, together with updateWhenOffscreen, keep the
            // renderer from being culled when its bones move outside its default bounds.
            var renderer=renderObject.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh=submesh; renderer.bones=boneArray; renderer.rootBone=current.rootBone; renderer.sharedMaterial=materials[m]; renderer.localBounds=new Bounds(Vector3.up,Vector3.one*6);renderer.updateWhenOffscreen=true;
            // The main renderer field is private, so it is set by reflection.
            if(m==0)AccessTools.Field(typeof(CharacterModel),"mainSkinnedMeshRenderer").SetValue(model,renderer);
            renderers[m]=new CharacterModel.RendererInfo{renderer=renderer,defaultMaterial=materials[m],defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On,ignoreOverlays=false};
            meshes[m]=new SkinDefParams.MeshReplacement{renderer=renderer,mesh=submesh};
        }
        model.baseRendererInfos=renderers;
        var vanillaSkins = model.GetComponent<ModelSkinController>();
        // Removing the existing skin controller leaves the single skin below as the only one the
        // model can apply.
        if(vanillaSkins) UnityEngine.Object.DestroyImmediate(vanillaSkins);
        var skin=ScriptableObject.CreateInstance<SkinDef>(); skin.name="DoctrineDefaultSkin"; skin.nameToken="DOCTRINE_NAME"; skin.icon=Plugin.Icons[5]; skin.rootObject=model.gameObject;skin.baseSkins=Array.Empty<SkinDef>();
        // The skin reuses the same renderer infos and meshes, so applying it leaves the built look
        // unchanged.
        skin.skinDefParams=ScriptableObject.CreateInstance<SkinDefParams>(); skin.skinDefParams.name="DoctrineDefaultSkinParams"; skin.skinDefParams.rendererInfos=model.baseRendererInfos; skin.skinDefParams.gameObjectActivations=Array.Empty<SkinDefParams.GameObjectActivation>(); skin.skinDefParams.meshReplacements=meshes;
        model.gameObject.AddComponent<ModelSkinController>().skins=new[]{skin};
        model.gameObject.AddComponent<OrbitingDrones>();
        var pose = model.gameObject.AddComponent<DoctrinePose>(); pose.DisplayOnly = display;
        // Display models stop animating once the build is finished; DoctrinePose has already been
        // told the model is display-only.
        if(display && animator) {
            animator.enabled = false; animator.runtimeAnimatorController = null;
            Plugin.Log("Doctrine display: native entrance disabled; custom turning cape entrance");
        }
    }

    /// <summary>
    /// Materials and the wing mesh are built once; each call returns a new object that shares them.
    /// Submesh 0 is the black body, 1 the gold ridges and 2 the pink ridges and core.
    /// </summary>
    internal static GameObject MakeDrone() {
        if(!droneGold){
            var shader=Shader.Find("Hopoo Games/Deferred/Standard"); var template=new Material(shader);
            droneGold=Mat(template,new Color(.95f,.62f,.18f),true); dronePink=Mat(template,Pink,true); droneBlack=Mat(template,new Color(.045f,.025f,.075f),false);
            UnityEngine.Object.Destroy(template);
        }
        if(!droneWing){
            var vertices=new List<Vector3>(); var triangles=new[]{new List<int>(),new List<int>(),new List<int>()};
            // Points 0 to 4 outline one wing half, 5 is the top apex and 6 the bottom apex. Each
            // outline edge fans to both apexes, with reversed winding underneath.
            var side=new[]{new Vector3(.04f,0,.1f),new Vector3(.26f,.04f,.19f),new Vector3(.62f,-.015f,-.06f),new Vector3(.28f,-.02f,-.025f),new Vector3(.1f,0,-.2f),new Vector3(.23f,.1f,0),new Vector3(.23f,-.045f,0)};
            int[] faces={0,1,5,1,2,5,2,3,5,3,4,5,4,0,5,1,0,6,2,1,6,3,2,6,4,3,6,0,4,6};
            // A mirror of -1 negates x and y, so the second wing is the first one turned about the
            // z axis.
            for(int mirror=-1; mirror<=1; mirror+=2){
                int first=vertices.Count; foreach(var point in side) vertices.Add(new Vector3(point.x*mirror,point.y*mirror,point.z));
                foreach(var face in faces) triangles[0].Add(first+face);
                // Four thin strips run along consecutive outline edges, lifted 0.016 and 0.024
                // wide (±0.012). Each quad is added in both windings so it shows from either side.
                for(int ridge=0; ridge<4; ridge++){
                    var a=side[ridge]; var b=side[ridge+1];
                    a=new Vector3(a.x*mirror,a.y*mirror+.016f,a.z); b=new Vector3(b.x*mirror,b.y*mirror+.016f,b.z);
                    var tangent=Vector3.Cross(b-a,Vector3.up).normalized*.012f; int baseVertex=vertices.Count;
                    vertices.Add(a-tangent); vertices.Add(a+tangent); vertices.Add(b+tangent); vertices.Add(b-tangent);
                    // The first two strips are gold and the last two pink.
                    var material=triangles[ridge<2?1:2];
                    material.AddRange(new[]{baseVertex,baseVertex+1,baseVertex+2,baseVertex,baseVertex+2,baseVertex+3,baseVertex+2,baseVertex+1,baseVertex,baseVertex+3,baseVertex+2,baseVertex});
                }
            }
            // The core is an octahedron of radius 0.07: up and down tips plus four equator points,
            // giving eight triangles in submesh 2.
            int core=vertices.Count; vertices.AddRange(new[]{Vector3.up*.07f,Vector3.down*.07f,Vector3.right*.07f,Vector3.forward*.07f,Vector3.left*.07f,Vector3.back*.07f});
            for(int i=0;i<4;i++){int next=(i+1)%4;triangles[2].AddRange(new[]{core,core+2+i,core+2+next,core+1,core+2+next,core+2+i});}
            droneWing=new Mesh(); droneWing.name="DoctrineSharedDrone"; droneWing.SetVertices(vertices); droneWing.subMeshCount=3;
            for(int i=0;i<3;i++)droneWing.SetTriangles(triangles[i],i); droneWing.RecalculateNormals(); droneWing.RecalculateBounds();
        }
        var drone=new GameObject("DoctrineWingDrone");
        drone.AddComponent<MeshFilter>().sharedMesh=droneWing;
        var renderer=drone.AddComponent<MeshRenderer>();
        renderer.sharedMaterials=new[]{droneBlack,droneGold,dronePink};
        renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
        return drone;
    }

    /// <summary>
    /// Each call creates a new material that the caller keeps; only the temporary template is
    /// destroyed.
    /// </summary>
    internal static Material EnergyMaterial(Color color) {
        var shader=Shader.Find("Hopoo Games/Deferred/Standard"); var template=new Material(shader);
        var material=Mat(template,color,true); UnityEngine.Object.Destroy(template); return material;
    }
    internal static Mesh SparkMesh { get { return sphere; } }

    /// <summary>
    /// Draws a straight line that narrows to 70% of its width at the far end and removes itself
    /// after 0.14 seconds. It shares beamMaterial with Pulse, and whichever runs first creates it.
    /// </summary>
    internal static void Beam(Vector3 from, Vector3 to, float width, Color color) {
        if(Application.isBatchMode)return;
        if(!beamMaterial){
            var shader=Shader.Find("Hopoo Games/Deferred/Standard");
            var template=new Material(shader);
            beamMaterial=Mat(template,Pink,true);
            UnityEngine.Object.Destroy(template);
        }
        var go=new GameObject("DoctrineBeam");
        var lr=go.AddComponent<LineRenderer>();
        lr.sharedMaterial=beamMaterial;
        lr.positionCount=2; lr.SetPosition(0,from); lr.SetPosition(1,to);
        lr.startWidth=width; lr.endWidth=width*.7f;
        lr.startColor=color; lr.endColor=color;
        UnityEngine.Object.Destroy(go,.14f);
    }

    internal static void Pulse(Vector3 pos,float radius,Color color) {
        if(Application.isBatchMode)return;
        if(!beamMaterial){
            var shader=Shader.Find("Hopoo Games/Deferred/Standard");
            var template=new Material(shader);
            beamMaterial=Mat(template,Pink,true);
            UnityEngine.Object.Destroy(template);
        }
        var go=new GameObject("DoctrinePulse");
        var lr=go.AddComponent<LineRenderer>();
        lr.sharedMaterial=beamMaterial;
        // 49 points over 48 segments: the last point, at angle 2π, lands on the first and closes a
        // flat ring in the XZ plane, which is removed after 0.22 seconds.
        lr.positionCount=49; lr.startWidth=.04f; lr.endWidth=.04f;
        lr.startColor=color; lr.endColor=color;
        for(int i=0;i<49;i++){float angle=i*Mathf.PI*2/48; lr.SetPosition(i,pos+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius);}
        UnityEngine.Object.Destroy(go,.22f);
    }
}
}
