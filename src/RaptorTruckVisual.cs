/*
 * Loads a fixed-layout binary rig from an embedded resource: six skinned meshes, two pose clips
 * and a blend-shape loop. It plays them on a separate hierarchy under the raptor while the
 * raptor's usual renderers are hidden. Load checks every count and index before building Unity
 * meshes. The static Asset must be assigned before Begin, which builds the rig and a player-only
 * sphere collider on first use. Tick takes time since the event began: it samples Inflate for two
 * seconds, then loops Rest. It adds a breathing bulge while the stomach holds a living occupant
 * and grows the sphere with the inflation.
 */
using System;
using System.IO;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalRaptor;

internal sealed class RaptorTruckAsset
{
    internal sealed class Node
    {
        internal string Name = "";
        /// <summary>
        /// Index of the parent node, or -1 for a root.
        /// </summary>
        internal int Parent;
        internal Pose Rest;
    }

    internal sealed class Part
    {
        internal int Node;
        internal Mesh Mesh;
        /// <summary>
        /// Maps the mesh's bone indices to node indices, in the same order as the mesh's bindposes.
        /// </summary>
        internal int[] Bones = Array.Empty<int>();
        internal string Material = "";
    }

    internal sealed class Clip
    {
        internal float Seconds;
        internal int Frames;
        /// <summary>
        /// Frame-major layout: the pose for frame f and node n sits at f * node count + n, and
        /// Weights holds MorphCount entries per frame in the same way.
        /// </summary>
        internal Pose[] Poses = Array.Empty<Pose>();
        internal float[] Weights = Array.Empty<float>();
    }

    internal struct Pose
    {
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
    }

    internal const int MorphCount = 12;
    internal Node[] Nodes = Array.Empty<Node>();
    internal Part[] Parts = Array.Empty<Part>();
    internal Clip Inflate, Rest;
    internal int BulgeFrames;
    internal float BulgeSeconds;
    /// <summary>
    /// The bulge loop holds only blend-shape weights, BulgeFrames rows of MorphCount each, with no
    /// node poses.
    /// </summary>
    internal float[] BulgeWeights = Array.Empty<float>();

    /// <summary>
    /// Reads an int and rejects it outside [min, max] inclusive, naming the field in the error.
    /// Every count and index passes through here, so later array sizes and lookups stay in range.
    /// </summary>
    private static int Bounded(BinaryReader r,int min,int max,string name)
    {
        int value=r.ReadInt32();
        if(value<min||value>max) throw new InvalidDataException("Truck "+name+": "+value);
        return value;
    }

    private static string Text(BinaryReader r)
    {
        // Names are length-prefixed UTF-8 of at most 256 bytes.
        int length=Bounded(r,0,256,"name length");
        return Encoding.UTF8.GetString(r.ReadBytes(length));
    }

    private static Vector3 V3(BinaryReader r) =>
        new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());

    /// <summary>
    /// A pose on disk is ten floats: position xyz, rotation xyzw, scale xyz.
    /// </summary>
    private static Pose ReadPose(BinaryReader r) => new Pose{
        Position=V3(r),
        Rotation=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()),
        Scale=V3(r)
    };

    internal static RaptorTruckAsset Load()
    {
        Stream stream=typeof(RaptorTruckAsset).Assembly
            .GetManifestResourceStream("LethalRaptor.TruckEvent.data")
            ?? throw new InvalidDataException("Cruiser artist mesh and animations missing");
        using BinaryReader r=new BinaryReader(stream);
        if(Encoding.ASCII.GetString(r.ReadBytes(8))!="LRTRUCK2")
            throw new InvalidDataException("Invalid Cruiser asset header");
        // Node, skin, clip and morph counts are fixed by the format, so any other value is
        // rejected.
        int nodeCount=Bounded(r,72,72,"node count");
        int skins=Bounded(r,6,6,"skin count");
        Bounded(r,2,2,"clip count");
        if(Bounded(r,MorphCount,MorphCount,"blendshape count")!=MorphCount)
            throw new InvalidDataException("Invalid shapes");
        RaptorTruckAsset asset=new RaptorTruckAsset{
            Nodes=new Node[nodeCount],Parts=new Part[skins]
        };
        for(int i=0;i<nodeCount;i++)
        {
            string name=Text(r);int parent=r.ReadInt32();
            // A parent must be -1 or another node in range. It may have a higher index than its
            // child, which Build handles with a second parenting pass.
            if(parent>=nodeCount||parent==i||parent<-1) throw new InvalidDataException("Truck node parent");
            asset.Nodes[i]=new Node{Name=name,Parent=parent,Rest=ReadPose(r)};
        }
        for(int i=0;i<skins;i++)
        {
            string skinName=Text(r);int node=Bounded(r,0,nodeCount-1,"mesh node");
            int vertices=Bounded(r,1,25000,"vertices");int morphs=Bounded(r,0,MorphCount,"morphs");
            string material=Text(r);
            Vector3[] pos=new Vector3[vertices],nrm=new Vector3[vertices];
            Vector2[] uv=new Vector2[vertices];BoneWeight[] w=new BoneWeight[vertices];
            for(int v=0;v<vertices;v++)
            {
                // Per vertex, the data holds position, normal and UV, then four bone indices and
                // four weights.
                pos[v]=V3(r);nrm[v]=V3(r);uv[v]=new Vector2(r.ReadSingle(),r.ReadSingle());
                w[v]=new BoneWeight{boneIndex0=r.ReadInt32(),boneIndex1=r.ReadInt32(),
                    boneIndex2=r.ReadInt32(),boneIndex3=r.ReadInt32(),weight0=r.ReadSingle(),
                    weight1=r.ReadSingle(),weight2=r.ReadSingle(),weight3=r.ReadSingle()};
            }
            int joints=Bounded(r,68,68,"joints");int[] jointNodes=new int[joints];
            for(int j=0;j<joints;j++)jointNodes[j]=Bounded(r,0,nodeCount-1,"joint index");
            // Bone indices can only be checked once the joint count is known, because they index
            // the 68-entry joint list and not the nodes.
            foreach(BoneWeight bw in w)if(bw.boneIndex0<0||bw.boneIndex0>=joints||
                bw.boneIndex1<0||bw.boneIndex1>=joints||bw.boneIndex2<0||bw.boneIndex2>=joints||
                bw.boneIndex3<0||bw.boneIndex3>=joints) throw new InvalidDataException("Truck bone weight index");
            Matrix4x4[] binds=new Matrix4x4[joints];
            for(int j=0;j<joints;j++)
            {Matrix4x4 m=default;for(int row=0;row<4;row++)for(int col=0;col<4;col++)m[col,row]=r.ReadSingle();binds[j]=m;}
            // The index count must be a whole number of triangles, and every index must name an
            // existing vertex.
            int indexCount=Bounded(r,3,100000,"triangles");if(indexCount%3!=0)throw new InvalidDataException("Nontriangular Cruiser mesh");
            int[] triangles=new int[indexCount];
            for(int t=0;t<indexCount;t++)triangles[t]=Bounded(r,0,vertices-1,"vertex index");
            Mesh mesh=new Mesh{name="TruckEvent_"+skinName+"_"+i,indexFormat=IndexFormat.UInt32};
            mesh.vertices=pos;mesh.normals=nrm;mesh.uv=uv;mesh.boneWeights=w;mesh.bindposes=binds;mesh.triangles=triangles;
            for(int m=0;m<morphs;m++)
            {
                string shapeName=Text(r);Vector3[] dp=new Vector3[vertices],dn=new Vector3[vertices];
                for(int v=0;v<vertices;v++){dp[v]=V3(r);dn[v]=V3(r);}
                // Each shape gets a single frame at weight 100, built from per-vertex position and
                // normal deltas with zero tangent deltas.
                mesh.AddBlendShapeFrame(shapeName,100f,dp,dn,new Vector3[vertices]);
            }
            mesh.RecalculateBounds();
            asset.Parts[i]=new Part{Node=node,Mesh=mesh,Bones=jointNodes,Material=material};
        }
        // Shares the reader with Load; clips must appear in the order they are requested by name.
        Clip ReadClip(string expected)
        {
            if(Text(r)!=expected) throw new InvalidDataException("Cruiser clip order");
            Clip c=new Clip{Seconds=r.ReadSingle(),Frames=Bounded(r,2,300,"clip frame count")};
            // checked makes an oversized product throw instead of wrapping.
            c.Poses=new Pose[checked(c.Frames*nodeCount)];c.Weights=new float[checked(c.Frames*MorphCount)];
            for(int f=0;f<c.Frames;f++)
            {
                for(int n=0;n<nodeCount;n++)c.Poses[f*nodeCount+n]=ReadPose(r);
                for(int m=0;m<MorphCount;m++)c.Weights[f*MorphCount+m]=r.ReadSingle();
            }
            return c;
        }
        asset.Inflate=ReadClip("Truck_Inflate");asset.Rest=ReadClip("Truck_Rest_Loop");
        asset.BulgeSeconds=r.ReadSingle();asset.BulgeFrames=Bounded(r,241,241,"bulge frames");
        asset.BulgeWeights=new float[asset.BulgeFrames*MorphCount];
        for(int i=0;i<asset.BulgeWeights.Length;i++)asset.BulgeWeights[i]=r.ReadSingle();
        // The stream must be fully consumed and the sixth part must carry all twelve shapes. The
        // clip frame counts must also match what the visual expects.
        if(stream.Position!=stream.Length||asset.Parts[5].Mesh.blendShapeCount!=MorphCount||
            asset.Inflate.Frames!=61||asset.Rest.Frames!=241)
            throw new InvalidDataException("Cruiser asset structure mismatch");
        return asset;
    }
}

/// <summary>
/// Does nothing until Begin; after that, the caller must drive Tick with the elapsed event time.
/// </summary>
public sealed class RaptorTruckVisual : MonoBehaviour
{
    public RaptorAI AI;
    /// <summary>
    /// Shared by every instance; Begin returns early while it is null.
    /// </summary>
    internal static RaptorTruckAsset Asset;

    private Transform[] _bones=Array.Empty<Transform>();
    private SkinnedMeshRenderer[] _renderers=Array.Empty<SkinnedMeshRenderer>();
    /// <summary>
    /// The part whose mesh has all MorphCount shapes; it receives both the clip weights and the
    /// bulge weights.
    /// </summary>
    private SkinnedMeshRenderer _bulge;
    /// <summary>
    /// Every skinned renderer under the pose player, kept hidden while this visual is active.
    /// </summary>
    private SkinnedMeshRenderer[] _regularRenderers=Array.Empty<SkinnedMeshRenderer>();
    private GameObject _visual;
    private SphereCollider _boundary;
    private Rigidbody _boundaryBody;
    private bool _active;
    internal const float InflationSeconds=2f;
    private const float MaxBoundaryRadius=4.4f;
    private const float BoundaryCenterY=1.75f;
    private const float BoundaryCenterZ=.42f;

    internal void Begin()
    {
        // Further calls while active are ignored, and the rig is only built once.
        if(_active||Asset==null||AI==null)return;
        if(_visual==null)Build(Asset);
        if(_visual==null)return;
        _active=true;
        foreach(SkinnedMeshRenderer r in _regularRenderers)
            if(r!=null)r.enabled=false;
        _visual.SetActive(true);
        if(_boundary!=null)_boundary.enabled=true;
        // Samples time zero at once, so the rig starts on the first Inflate frame rather than the
        // rest pose set during building.
        Tick(0);
        RaptorPlugin.Log.LogInfo($"[CruiserVisual] Raptor={AI.NetworkObjectId} rendering isolated truck rig and one player-only sphere");
    }

    private void Build(RaptorTruckAsset data)
    {
        // Includes inactive children, so renderers that are currently off are tracked as well.
        _regularRenderers=AI.PosePlayer.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        _visual=new GameObject("CruiserVisualRig");_visual.SetActive(false);
        _visual.transform.SetParent(AI.transform,false);_visual.transform.localScale=Vector3.one*1.7f;
        _bones=new Transform[data.Nodes.Length];
        for(int i=0;i<_bones.Length;i++)
        {
            RaptorTruckAsset.Node node=data.Nodes[i];
            Transform t=new GameObject(node.Name+"_Cruiser").transform;
            t.SetParent(node.Parent>=0?_bones[node.Parent]:_visual.transform,false);
            _bones[i]=t;t.localPosition=node.Rest.Position;t.localRotation=node.Rest.Rotation;
            t.localScale=node.Rest.Scale;
        }
        // Second pass, run once every bone exists. In the first pass, a parent with a higher index
        // was still null, so its child was left at the scene root.
        for(int i=0;i<_bones.Length;i++)
        {
            RaptorTruckAsset.Node node=data.Nodes[i];
            _bones[i].SetParent(node.Parent>=0?_bones[node.Parent]:_visual.transform,false);
            _bones[i].localPosition=node.Rest.Position;
            _bones[i].localRotation=node.Rest.Rotation;
            _bones[i].localScale=node.Rest.Scale;
        }
        _renderers=new SkinnedMeshRenderer[data.Parts.Length];
        for(int i=0;i<data.Parts.Length;i++)
        {
            RaptorTruckAsset.Part part=data.Parts[i];
            GameObject go=new GameObject("CruiserSkin_"+i);go.transform.SetParent(_bones[part.Node],false);
            SkinnedMeshRenderer r=go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh=part.Mesh;
            Transform[] bones=new Transform[part.Bones.Length];
            for(int b=0;b<bones.Length;b++)bones[b]=_bones[part.Bones[b]];
            // Node 67 is the root bone for every part, and each vertex blends up to four bones.
            r.bones=bones;r.rootBone=_bones[67];r.quality=SkinQuality.Bone4;
            r.updateWhenOffscreen=true;
            // Skinning continues off screen and the bounds are a fixed 20-unit cube, so culling
            // does not depend on the mesh's bind-pose bounds.
            r.localBounds=new Bounds(Vector3.zero,Vector3.one*20f);
            go.AddComponent<RaptorMaterialSetup>().MaterialNames=new[]{part.Material};
            // If several meshes had all twelve shapes, the last would win; Load requires the sixth
            // part to have them.
            _renderers[i]=r;if(part.Mesh.blendShapeCount==RaptorTruckAsset.MorphCount)_bulge=r;
        }
        GameObject boundaryObject=new GameObject("CruiserBellyPlayerBoundary");
        boundaryObject.layer=AI.gameObject.layer;
        boundaryObject.transform.SetParent(AI.transform,false);
        boundaryObject.transform.localPosition=new Vector3(0f,BoundaryCenterY,BoundaryCenterZ);
        // A solid collider that starts small and disabled; Begin enables it and Tick grows it.
        _boundary=boundaryObject.AddComponent<SphereCollider>();_boundary.isTrigger=false;
        _boundary.radius=.15f;
        // Falls back to layer 3 if no layer is named Player.
        int playerLayer=LayerMask.NameToLayer("Player");if(playerLayer<0)playerLayer=3;
        _boundary.includeLayers=1<<playerLayer;
        // The masks limit contacts to the player layer only. Priority 100 makes these masks win
        // when they conflict with another collider's.
        _boundary.excludeLayers=~(1<<playerLayer);
        _boundary.layerOverridePriority=100;_boundary.enabled=false;
        // A kinematic body is moved with its parent rather than by physics, so it can push players
        // without being pushed back.
        _boundaryBody=boundaryObject.AddComponent<Rigidbody>();
        _boundaryBody.isKinematic=true;_boundaryBody.useGravity=false;
        _boundaryBody.detectCollisions=true;
        _boundaryBody.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
    }

    internal void Tick(double elapsed)
    {
        if(!_active||Asset==null||_visual==null)return;
        bool inflating=elapsed<InflationSeconds;
        RaptorTruckAsset.Clip clip=inflating?Asset.Inflate:Asset.Rest;
        // Inflate plays from its start during the first InflationSeconds. After that, Rest loops
        // with time counted from the end of inflation.
        float local=inflating?(float)Math.Max(0,elapsed)
            :(float)((elapsed-InflationSeconds)%Asset.Rest.Seconds);
        // Converts seconds to a fractional frame: if a 61-frame clip lasted 2 seconds, 1.0 s gives
        // 30.0, blending frames 30 and 31 with amount 0. Past the clip's end, both indices clamp
        // to the last frame, which is then held.
        float time=local/clip.Seconds*(clip.Frames-1);
        int left=Mathf.Clamp(Mathf.FloorToInt(time),0,clip.Frames-1),right=Mathf.Min(left+1,clip.Frames-1);
        float amount=time-left;
        for(int i=0;i<_bones.Length;i++)
        {
            RaptorTruckAsset.Pose a=clip.Poses[left*_bones.Length+i],b=clip.Poses[right*_bones.Length+i];
            _bones[i].localPosition=Vector3.Lerp(a.Position,b.Position,amount);
            _bones[i].localRotation=Quaternion.Slerp(a.Rotation,b.Rotation,amount);
            _bones[i].localScale=Vector3.Lerp(a.Scale,b.Scale,amount);
        }
        if(_bulge!=null)
            for(int m=0;m<RaptorTruckAsset.MorphCount;m++)
            {
                float w=Mathf.Lerp(clip.Weights[left*RaptorTruckAsset.MorphCount+m],
                    clip.Weights[right*RaptorTruckAsset.MorphCount+m],amount);
                // Breathe only after inflation, and only while a unit is actually inside.
                if(elapsed>=InflationSeconds&&m<11&&AI.Stomach!=null&&
                    AI.Stomach.LivingBellyOccupants>0)
                {
                    // The bulge phase uses total elapsed time, not time since inflation, and loops
                    // every BulgeSeconds across BulgeFrames rows.
                    float b=(float)(elapsed%Asset.BulgeSeconds)/Asset.BulgeSeconds*(Asset.BulgeFrames-1);
                    int p=Mathf.FloorToInt(b),q=Mathf.Min(p+1,Asset.BulgeFrames-1);
                    w+=Mathf.Lerp(Asset.BulgeWeights[p*RaptorTruckAsset.MorphCount+m],
                        Asset.BulgeWeights[q*RaptorTruckAsset.MorphCount+m],b-p);
                }
                // The clip weight plus any bulge is clamped to 0..130.
                _bulge.SetBlendShapeWeight(m,Mathf.Clamp(w,0,130f));
            }
        if(_boundary!=null)
        {
            // SmoothStep clamps its input, so the radius eases from 0.15 to 4.4 over the first two
            // seconds and then stays at 4.4.
            float inflation=Mathf.SmoothStep(0f,1f,(float)elapsed/InflationSeconds);
            _boundary.radius=Mathf.Lerp(.15f,MaxBoundaryRadius,inflation);
        }
        // Any regular renderer switched back on since the last tick is turned off again.
        foreach(SkinnedMeshRenderer r in _regularRenderers)
            if(r!=null&&r.enabled)r.enabled=false;
    }
}
