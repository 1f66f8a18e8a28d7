/*
 * Builds a character model by adding shapes and segments to the given mesh builder, each placed at
 * an offset from a named bone's position and passed that bone's index. The head, chest and pelvis
 * positions are looked up once and reused as anchors. The torso, cape, collar and chest plates
 * come first, then limb shells and hands or feet for each bone, then the face and hair. The staff
 * is built last around the position of the "doctrinestaffgrip" bone.
 */
using System;
using System.Linq;
using UnityEngine;
namespace DoctrineMod
{
    internal static class TailoredModel
    {
        internal static void Build(MeshMaker m, Transform[] bones, Mesh sphere, Mesh cube, bool display = false)
        {
            int head = m.Find("head"), chest = m.Find("chest"), pelvis = m.Find("pelvis", "base");
            Vector3 headP = m.Position(head), chestP = m.Position(chest), pelvisP = m.Position(pelvis);
            // The torso profile is built from six paired height, width and depth samples and
            // placed at the chest position.
            m.Shape(ModelGeometry.Profile(new[]{-.34f,-.26f,-.1f,.08f,.2f,.27f}, new[]{.175f,.18f,.205f,.235f,.24f,.17f}, new[]{.125f,.135f,.16f,.165f,.145f,.11f}, false), chestP, Vector3.one, Quaternion.identity, chest);
            m.Shape(sphere, pelvisP+Vector3.up*.05f, new Vector3(.39f,.37f,.28f), Quaternion.identity, pelvis);
            m.Cape(chestP, pelvisP, chest, m.Find("doctrinecapel"), m.Find("doctrinecaper"));
            // Eight slices sweep the angle from 0 to π, so -sin is never positive and the panels
            // form a half ring at z ≤ 0. The inner edge sits at height .15 with radii .23 by .16,
            // and the outer edge at .4 with radii .3 by .24, which gives a flared collar. For
            // example, i = 0 runs from (.23, .15, 0) out to (.3, .4, 0).
            for(int i=0;i<8;i++)

            {
                float a=Mathf.PI*i/8, b=Mathf.PI*(i+1)/8;
                Vector3 right=chestP+new Vector3(Mathf.Cos(a)*.23f,.15f,-Mathf.Sin(a)*.16f), right2=chestP+new Vector3(Mathf.Cos(b)*.23f,.15f,-Mathf.Sin(b)*.16f);
                Vector3 rear=chestP+new Vector3(Mathf.Cos(a)*.3f,.4f,-Mathf.Sin(a)*.24f), rear2=chestP+new Vector3(Mathf.Cos(b)*.3f,.4f,-Mathf.Sin(b)*.24f);
                m.Shape(ModelGeometry.Panel(new[]{right,right2,rear2,rear},.012f), Vector3.zero, Vector3.one, Quaternion.identity, chest);
                // A thin segment runs along each slice's outer edge, so the collar rim is traced
                // in eight pieces.
                m.Segment(rear, rear2, .004f, chest, 1);
            }
            m.Shape(ModelGeometry.Panel(new[]{chestP+new Vector3(-.29f,.23f,-.12f),chestP+new Vector3(.29f,.23f,-.12f),chestP+new Vector3(.3f,.02f,-.2f),chestP+new Vector3(-.3f,.02f,-.2f)},.015f), Vector3.zero, Vector3.one, Quaternion.identity, chest);
            Vector3[] cloak={chestP+new Vector3(-.27f,.31f,.13f),chestP+new Vector3(-.16f,.34f,.19f),pelvisP+new Vector3(.2f,-.05f,.21f),pelvisP+new Vector3(.1f,-.08f,.2f)};
            m.Shape(ModelGeometry.Panel(cloak,.02f), Vector3.zero, Vector3.one, Quaternion.identity, chest, 1);
            // A second cloak layer is pushed .025 forward, shifted .015 in x and scaled to .8
            // width, so it sits just in front of the first.
            m.Shape(ModelGeometry.Panel(cloak.Select(v=>v+Vector3.forward*.025f).ToArray(),.02f), new Vector3(.015f,0,0), new Vector3(.8f,1,1), Quaternion.identity, chest, 6);
            for(int side=-1;side<=1;side+=2)

            {
                // The plates are not mirror images: the positive-x side reaches out to .4 and up
                // to .53, while the negative side stops at -.24 and .38.
                Vector3[] plate={chestP+new Vector3(side*.1f,.17f,.18f),chestP+new Vector3(side*.25f,.29f,.07f),chestP+new Vector3(side*(side>0?.4f:.24f),side>0?.53f:.38f,-.025f),chestP+new Vector3(side*.12f,.36f,-.08f)};
                m.Shape(ModelGeometry.Panel(plate,.012f), Vector3.zero, Vector3.one, Quaternion.identity, chest);
                // Only the positive-x plate gets this inset, pulled in from its corners by 8–15%
                // and pushed .014 forward.
                if(side>0)m.Shape(ModelGeometry.Panel(new[]{Vector3.Lerp(plate[0],plate[3],.15f),Vector3.Lerp(plate[1],plate[0],.1f),Vector3.Lerp(plate[2],plate[3],.08f),Vector3.Lerp(plate[3],plate[0],.08f)},.003f), Vector3.forward*.014f, Vector3.one, Quaternion.identity, chest, 6);
                m.Segment(plate[1],plate[2],.011f,chest,1); m.Segment(plate[2],plate[3],.009f,chest,1);
                m.Shape(ModelGeometry.Panel(new[]{chestP+new Vector3(side*.02f,.34f,.15f),chestP+new Vector3(side*.12f,.3f,.15f),chestP+new Vector3(side*.08f,.17f,.19f)},.02f), Vector3.zero, Vector3.one, Quaternion.identity, chest, 4);
            }
            m.Shape(sphere, chestP+new Vector3(0,.24f,.21f), new Vector3(.07f,.11f,.025f), Quaternion.identity, chest, 1);
            m.Shape(sphere, chestP+new Vector3(0,.24f,.23f), new Vector3(.035f,.07f,.015f), Quaternion.identity, chest, 2);
            // Each of the three plumes moves .02 left and .1 down from the previous one.
            for(int plume=0;plume<3;plume++)
            {
                Vector3 root=chestP+new Vector3(.11f-plume*.02f,.05f-plume*.1f,.2f);
                m.Segment(root+Vector3.left*.055f,root+Vector3.right*.055f,.026f,chest);
                m.Shape(sphere, root+Vector3.right*.056f,new Vector3(.025f,.068f,.068f),Quaternion.identity,chest,1);
                m.Shape(sphere, root+Vector3.left*.055f,new Vector3(.018f,.045f,.045f),Quaternion.identity,chest,2);
            }
            foreach(Transform bone in bones)
            {
                // foreach gives no index, so it is recovered by search. If a transform appears
                // twice in the array, the first index is used.
                int bi = Array.IndexOf(bones, bone);
                string name=bone.name.ToLowerInvariant();
                bool limb = name.Contains("upper_arm")||name.Contains("lower_arm"), leg=name.Contains("thigh")||name.Contains("calf");
                if(limb||leg)
                {
                    // GetComponentsInChildren also returns the bone itself, so it is excluded. The
                    // first descendant found in the bones array becomes the segment end. If there
                    // is none, the bone is skipped entirely.
                    Transform child=bone.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t!=bone&&Array.IndexOf(bones,t)>=0);
                    if(!child)continue;
                    Vector3 a=m.Position(bi), b=m.Position(Array.IndexOf(bones,child));
                    // The shell radius is .18 for thighs, .13 for calves and .15 for both arm
                    // bones.
                    float r=leg?(name.Contains("thigh")?.18f:.13f):.15f;
                    // Only left arm bones, whose names end in ".l", get the accent. Legs never do.
                    bool accented=limb&&name.EndsWith(".l");
                    // The shell's up axis is turned to point from the bone toward its child, and
                    // its length is the distance between them.
                    Quaternion rot = Quaternion.FromToRotation(Vector3.up,b-a); float length=(b-a).magnitude;
                    m.Shape(ModelGeometry.ArmShell(length,r), a, Vector3.one, rot, bi, accented ? 7 : 0);
                    m.Shape(sphere, a,new Vector3(r*.9f,r*.9f,r*.9f),Quaternion.identity,bi,accented?7:0);
                    if(accented)
                    {
                        for(int side=-1;side<=1;side+=2)m.Shape(ModelGeometry.Tube(new[]{Vector3.Lerp(a,b,.14f)+new Vector3(side*r*.35f,0,r*.32f),Vector3.Lerp(a,b,.5f)+new Vector3(side*r*.32f,0,r*.42f),Vector3.Lerp(a,b,.9f)+new Vector3(side*r*.2f,0,r*.28f)},.005f,8), Vector3.zero, Vector3.one, Quaternion.identity, bi, 1);
                        m.Shape(sphere,Vector3.Lerp(a,b,.55f)+Vector3.forward*r*.46f,new Vector3(.028f,.065f,.012f),Quaternion.identity,bi,2);
                    }
                    if(name.Contains("upper_arm"))ShoulderDetail.Build(m, a, bi, name.EndsWith(".l"));
                }
                // Only if NativeParts.Foot returns false is a generic boot added, squashed to .75
                // height. Hands follow the same pattern with a sphere fallback.
                if(name.StartsWith("foot.") && !NativeParts.Foot(m, m.Position(bi), bi, name.EndsWith(".l")))m.Shape(ModelGeometry.Boot(), m.Position(bi), new Vector3(1f,.75f,1f), Quaternion.identity, bi);
                if(name.StartsWith("hand.") && !NativeParts.Hand(m, m.Position(bi), bi, name.EndsWith(".l")))m.Shape(sphere,m.Position(bi)+Vector3.down*.05f,new Vector3(.105f,.16f,.1f),Quaternion.identity,bi);
            }
            m.Shape(ModelGeometry.Face(), headP, new Vector3(1f,1.02f,1f), Quaternion.identity, head, 3);
            m.Shape(sphere, headP+new Vector3(0,-.018f,.099f), new Vector3(.07f,.015f,.014f), Quaternion.identity, head,3);
            m.Shape(sphere,headP+new Vector3(0,.286f,-.018f),new Vector3(.28f,.15f,.265f),Quaternion.identity,head,5);
            m.Shape(sphere,headP+new Vector3(0,.17f,-.085f),new Vector3(.285f,.28f,.215f),Quaternion.identity,head,5);
            // Nine bars span x from -.124 to .124 in steps of .031. drop goes from 0 at the centre
            // to 1 at the outermost bar, so the outer bar ends end .035 higher: -.025 instead of
            // -.06.
            for(int bar=0;bar<9;bar++)
            {
                float x=(bar-4)*.031f, drop=Mathf.Abs(x)/.124f;
                m.Shape(ModelGeometry.Tube(new[]{headP+new Vector3(x,.26f,-.12f),headP+new Vector3(x,.2f,-.195f),headP+new Vector3(x*.95f,.075f,-.205f),headP+new Vector3(x*.85f,-.06f+drop*.035f,-.185f)},.022f,6), Vector3.zero, Vector3.one, Quaternion.identity, head,5);
            }
            m.Shape(ModelGeometry.Tube(new[]{headP+new Vector3(-.15f,.17f,-.02f),headP+new Vector3(-.155f,.18f,-.14f),headP+new Vector3(0,.19f,-.223f),headP+new Vector3(.155f,.18f,-.14f),headP+new Vector3(.15f,.17f,-.02f)},.008f,6), Vector3.zero, Vector3.one, Quaternion.identity, head,1);
            m.Shape(cube, headP+new Vector3(0,.19f,-.23f),new Vector3(.08f,.035f,.012f),Quaternion.Euler(0,0,12),head,1);
            for(int side=-1;side<=1;side+=2)
            {
                Vector3 eye=headP+new Vector3(side*.063f,.14f,.124f);
                m.Shape(ModelGeometry.Ring(.046f,.0035f), eye, Vector3.one, Quaternion.identity, head,1);
                m.Shape(sphere, eye,new Vector3(.086f,.086f,.014f),Quaternion.identity,head,6);
                m.Shape(sphere, eye+new Vector3(0,.009f,.012f),new Vector3(.037f,.012f,.008f),Quaternion.identity,head,2);
                m.Shape(sphere,headP+new Vector3(side*.129f,.1f,-.012f),new Vector3(.042f,.082f,.043f),Quaternion.identity,head,3);
                m.Segment(eye+new Vector3(side*.045f,0,0),headP+new Vector3(side*.132f,.15f,-.08f),.004f,head,1);
                m.Shape(cube, headP+new Vector3(side*.065f,.199f,.109f),new Vector3(.074f,.014f,.016f),Quaternion.Euler(0,0,side*13),head,5);
                // Each side's four dreads sit at |x| = .034, .065, .096 and .127.
                for(int dread=0;dread<4;dread++)
                {
                    float x=side*(.034f+dread*.031f);
                    m.Shape(ModelGeometry.Tube(new[]{headP+new Vector3(x,.245f,.1f),headP+new Vector3(x*1.05f,.315f,.025f),headP+new Vector3(x,.32f,-.1f),headP+new Vector3(x*.8f,.26f,-.19f),headP+new Vector3(x*.7f,.07f,-.21f)},.024f,6), Vector3.zero, Vector3.one, Quaternion.identity, head,5);
                }
                Vector3[] ribbon={headP+new Vector3(side*.105f,.27f,.09f),headP+new Vector3(side*.135f,.17f,.16f),headP+new Vector3(side*.14f,-.04f,.17f),headP+new Vector3(side*.125f,-.27f,.15f)};
                m.Shape(ModelGeometry.Tube(ribbon,.025f,6), Vector3.zero, Vector3.one, Quaternion.identity, head,5);
                m.Shape(sphere,ribbon[2],new Vector3(.052f,.032f,.052f),Quaternion.identity,head,1);
                m.Shape(sphere,ribbon[3],new Vector3(.042f,.025f,.042f),Quaternion.identity,head,1);
            }
            m.Segment(headP+new Vector3(-.023f,.14f,.132f),headP+new Vector3(.023f,.14f,.132f),.004f,head,1);
            // The shaft runs from .86 below the grip to .46 above it. The head sphere sits at .54,
            // just above the shaft's top end.
            int grip=m.Find("doctrinestaffgrip"); Vector3 hand=m.Position(grip); float low=-.86f, high=.46f, handle=.54f;
            m.Segment(hand+Vector3.up*low,hand+Vector3.up*high,.017f,grip);
            // band/3 gives 0, ⅓, ⅔ and 1, so the bands are spread evenly from -.80 to .43, roughly
            // at -.80, -.39, .02 and .43.
            for(int band=0;band<4;band++)m.Shape(sphere, hand+Vector3.up*Mathf.Lerp(low+.06f,high-.03f,band/3f), new Vector3(.045f,.024f,.045f), Quaternion.identity, grip,1);
            m.Shape(sphere, hand+Vector3.up*handle, new Vector3(.09f,.13f,.09f), Quaternion.identity, grip,2);
            for(int prong=0;prong<3;prong++)
            {
                // The three prongs sit 120° apart in the horizontal plane. Each one flares from
                // radius .035 out to .08 and then curls back in to .05 around the head sphere.
                float a=prong*Mathf.PI*2/3;
                Vector3 r=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                m.Shape(ModelGeometry.Tube(new[]{hand+Vector3.up*(handle-.1f)+r*.035f,hand+Vector3.up*(handle+.01f)+r*.08f,hand+Vector3.up*(handle+.1f)+r*.05f},.014f,8), Vector3.zero, Vector3.one, Quaternion.identity, grip,1);
            }
        }
    }
}
