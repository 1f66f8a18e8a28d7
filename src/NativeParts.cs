/*
 * Loads three meshes on first use from binary resources embedded in the assembly and adds them to
 * a MeshMaker as hand, boot and boot armour shapes. Ensure does the loading once. Hand and Foot
 * call it and return false when their mesh is unavailable, so the caller can build something else.
 */
using System;
using System.IO;
using UnityEngine;
namespace DoctrineMod
{
    /// <summary>Loads the compact mesh parts embedded in the assembly.</summary>
    internal static class NativeParts
    {
        static Mesh fist, boot, bootMetal; static bool initialized;
        internal static void Ensure()
        {
            // The flag is set before loading, so a failure is logged once and not retried; parts
            // loaded before the failure stay, and the rest remain null.
            if(initialized) return; initialized=true;
            try { fist=Load("Hand"); boot=Load("Boot"); bootMetal=Load("BootArmor");
                Plugin.Log("Embedded Doctrine parts loaded: hand="+fist.vertexCount+", boot="+boot.vertexCount+", armor="+bootMetal.vertexCount); }
            catch(Exception exception) { Plugin.Log("Embedded model parts unavailable: "+exception); }
        }
        /// <summary>
        /// The resource holds an Int32 format marker, a vertex count and an index count. Then come
        /// five floats per vertex (position x, y, z and UV u, v) and one Int32 per index, all read
        /// little-endian by BinaryReader.
        /// </summary>
        static Mesh Load(string name)
        {
            using(Stream stream=typeof(NativeParts).Assembly.GetManifestResourceStream("Doctrine.Parts."+name))
            {
                if(stream==null) throw new InvalidDataException("Missing embedded part "+name);
                using(BinaryReader reader=new BinaryReader(stream))
                {
                    if(reader.ReadInt32()!=827150404) throw new InvalidDataException("Invalid part format");
                    int vertexCount=reader.ReadInt32(), indexCount=reader.ReadInt32();
                    // Caps the vertex count at 65535, matching the 16-bit index format a new Mesh
                    // uses by default, and requires whole triangles.
                    if(vertexCount<1 || vertexCount>65535 || indexCount<3 || indexCount%3!=0) throw new InvalidDataException("Invalid part size");
                    Vector3[] vertices=new Vector3[vertexCount]; Vector2[] uv=new Vector2[vertexCount];
                    for(int i=0;i<vertexCount;i++) { vertices[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()); uv[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle()); }
                    int[] indices=new int[indexCount];
                    // Each index is range-checked before the mesh is built, so a corrupt resource
                    // throws here instead of producing a broken mesh.
                    for(int i=0;i<indexCount;i++) { indices[i]=reader.ReadInt32(); if(indices[i]<0 || indices[i]>=vertexCount) throw new InvalidDataException("Invalid vertex index"); }
                    Mesh mesh=new Mesh{name="DoctrinePart_"+name}; mesh.vertices=vertices; mesh.uv=uv; mesh.triangles=indices;
                    mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
                }
            }
        }
        internal static bool Hand(MeshMaker m, Vector3 wrist, int bone, bool left)
        {
            Ensure(); if(!fist) return false;
            // The right hand mirrors the part on X (scale -1) while the left uses it unscaled,
            // placed slightly below and forward of the wrist.
            m.Shape(fist, wrist + new Vector3(0f,-.06f,.025f), new Vector3(left?1:-1,1f,1f), Quaternion.identity, bone, 0);
            return true;
        }
        internal static bool Foot(MeshMaker m, Vector3 ankle, int bone, bool left)
        {
            Ensure(); if(!boot) return false;
            // The boot mirrors the other way round, with the left foot getting -1 on X.
            Vector3 mirror = new Vector3(left?-1:1,1f,1f);
            m.Shape(boot, ankle + new Vector3(0f,.04f,.05f), mirror, Quaternion.identity, bone, 0);
            // The armour is optional and sits slightly higher and further forward than the boot,
            // scaled down a little, with 7 instead of 0 as the last argument.
            if(bootMetal) m.Shape(bootMetal, ankle + new Vector3(0f,.065f,.075f), new Vector3(mirror.x*.96f,.9f,.94f), Quaternion.identity, bone, 7);
            return true;
        }
    }
}
