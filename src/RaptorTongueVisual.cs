/*
 * Replaces the tongue's bone-driven skinning with one vertex-animated mesh that stretches from a
 * pivot near the tongue root to the attack's visual tip. Initialize runs once: it samples the
 * Tongue_Fire clip at a fixed moment, bakes the skinned vertices into head space and thickens them
 * into a stored profile. LateUpdate then swaps in a copy of the mesh that is skinned to the head
 * alone. It rewrites that copy's vertices every frame while the attack shows the extended tongue.
 * Restore puts back the original mesh, bones and bounds whenever the tongue is hidden, disabled or
 * destroyed.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Replaces tongue micro-bones by one dynamic mesh.
/// </summary>
[DefaultExecutionOrder(200)]
public sealed class RaptorTongueVisual:MonoBehaviour
{
	public RaptorPosePlayer PosePlayer;
	public RaptorTongueAttack Attack;
	SkinnedMeshRenderer _renderer;
	Transform _head,_socket;
	/// <summary>
	/// _original goes back to the renderer in Restore; _deformed is a runtime copy made here and
	/// destroyed in OnDestroy.
	/// </summary>
	Mesh _original,_deformed;
	Transform[] _originalBones=Array.Empty<Transform>();
	Bounds _originalBounds;
	Vector3 _pivot,_axis;
	/// <summary>
	/// Each array is indexed by vertex in head space. _full holds the skinned pose at the sampled
	/// frame, _profile holds that pose after thickening, and _output is rewritten every frame.
	/// </summary>
	Vector3[] _full=Array.Empty<Vector3>(),_profile=Array.Empty<Vector3>(),_output=Array.Empty<Vector3>();
	float _shaftLength,_tipLength,_blendLength;
	bool _ready,_usingDeformed;

	internal Vector3 Muzzle=>_head.TransformPoint(_pivot);
	internal bool Ready=>_ready;

	internal void Initialize()
	{
		RaptorModelData model=RaptorPlugin.Model;
		int head=Index(model,"Head"),socket=Index(model,"Grab_Socket"),
			proximal=Index(model,"Tongue_04"),thick=Index(model,"Tongue_12");
		_head=PosePlayer.RigNodes[head];_socket=PosePlayer.RigNodes[socket];
		RaptorModelData.Skin skin=null;foreach(RaptorModelData.Skin candidate in model.Skins)if(candidate.Mesh.name=="Raptor_Tongue"){skin=candidate;break;}
		if(skin==null)throw new InvalidOperationException("Raptor_Tongue mesh is missing.");
		_renderer=PosePlayer.RigNodes[skin.Node].GetComponent<SkinnedMeshRenderer>();
		_original=_renderer.sharedMesh;_originalBones=_renderer.bones;_originalBounds=_renderer.localBounds;
		RaptorModelData.Clip clip=model.Clips["Tongue_Fire"];
		// Picks the frame nearest 0.4 seconds into Tongue_Fire; for example, a 1-second clip with
		// 31 frames gives round(0.4*30) = 12.
		int extendedFrame=Mathf.RoundToInt(.4f/clip.Duration*(clip.Frames-1));
		Matrix4x4[] node=new Matrix4x4[model.Nodes.Length];
		for(int i=0;i<node.Length;i++)
		{
			RaptorModelData.Pose p=clip.Poses[extendedFrame*node.Length+i];
			Matrix4x4 m=Matrix4x4.TRS(p.Position,p.Rotation,p.Scale);
			// Composes each node with its parent's already-composed matrix, so this relies on
			// every parent index being lower than its child's.
			int parent=model.Nodes[i].Parent;node[i]=parent<0?m:node[parent]*m;
		}
		Matrix4x4 toHead=node[head].inverse;
		_pivot=(toHead*node[proximal]).MultiplyPoint3x4(Vector3.zero);
		Vector3 tip=(toHead*node[socket]).MultiplyPoint3x4(Vector3.zero);
		_axis=(tip-_pivot).normalized;
		float total=Vector3.Distance(tip,_pivot);
		// The shaft runs from the pivot to Tongue_12, measured along the axis, and the tip segment
		// is the rest of the way to the grab socket. Both must be positive for the stretch ratios
		// in LateUpdate.
		_shaftLength=Vector3.Dot((toHead*node[thick]).MultiplyPoint3x4(Vector3.zero)-_pivot,_axis);_tipLength=total-_shaftLength;
		_blendLength=_shaftLength*.12f;
		if(_shaftLength<=0||_tipLength<=0)throw new InvalidOperationException("Invalid tongue full-shot calibration.");

		Vector3[] vertices=_original.vertices;BoneWeight[] weights=_original.boneWeights;Matrix4x4[] binds=_original.bindposes;
		Matrix4x4[] matrices=new Matrix4x4[skin.Bones.Length];
		// Bone-to-head-space matrices at the sampled frame, used to skin each vertex by hand with
		// its four weights.
		for(int i=0;i<matrices.Length;i++)matrices[i]=toHead*node[skin.Bones[i]]*binds[i];
		_full=new Vector3[vertices.Length];_profile=new Vector3[vertices.Length];_output=new Vector3[vertices.Length];
		for(int i=0;i<vertices.Length;i++)
		{
			BoneWeight w=weights[i];Vector3 v=vertices[i];
			_full[i]=
				matrices[w.boneIndex0].MultiplyPoint3x4(v)*w.weight0+
				matrices[w.boneIndex1].MultiplyPoint3x4(v)*w.weight1+
				matrices[w.boneIndex2].MultiplyPoint3x4(v)*w.weight2+
				matrices[w.boneIndex3].MultiplyPoint3x4(v)*w.weight3;
		}

		Vector3[] centers=new Vector3[12];float[] stations=new float[12];
		for(int i=0;i<11;i++)
		{
			// Covers Tongue_04 through Tongue_14. These eleven stations plus the tip must strictly
			// increase along the axis for CenterAt to interpolate.
			int j=Index(model,"Tongue_"+(i+4).ToString("00"));
			centers[i]=(toHead*node[j]).MultiplyPoint3x4(Vector3.zero);
			stations[i]=Vector3.Dot(centers[i]-_pivot,_axis);
			if(i>0&&stations[i]<=stations[i-1])throw new InvalidOperationException("The tongue centerline is not ordered.");
		}
		centers[11]=tip;stations[11]=total;
		if(stations[11]<=stations[10])throw new InvalidOperationException("The tongue tip is behind its last joint.");
		float shaft=RaptorDevConfig.TongueShaftThickness.Value,bulb=RaptorDevConfig.TongueTipThickness.Value;
		for(int i=0;i<_full.Length;i++)
		{
			Vector3 v=_full[i];float station=Vector3.Dot(v-_pivot,_axis);
			if(station<=0)_profile[i]=v;
			else
			{
				Vector3 center=CenterAt(centers,stations,station);
				// Offset from the centerline with its along-axis part removed, so scaling it
				// changes thickness but not length.
				Vector3 radial=v-center;radial-=_axis*Vector3.Dot(radial,_axis);
				float l=Mathf.SmoothStep(0f,1f,Mathf.Clamp01(station/(_shaftLength*.18f)));
				float scale=Mathf.Lerp(1f,shaft,l);
				// The radius factor eases from 1 to the shaft factor over the first 18% of the
				// shaft. It then eases toward the bulb factor over the first 25% of the tip
				// segment past the shaft end.
				float b=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((station-_shaftLength)/(_tipLength*.25f)));
				scale=Mathf.Lerp(scale,bulb,b);
				_profile[i]=v+radial*(scale-1f);
			}
		}
		RaptorPlugin.Log.LogInfo($"Tongue visual profile: shaft={shaft:0.00}x, bulb={bulb:0.00}x (collision/range unchanged).");
		_deformed=Instantiate(_original);_deformed.name="Raptor_Tongue_RuntimeShaft";_deformed.MarkDynamic();
		BoneWeight[] singleBoneWeights=new BoneWeight[vertices.Length];
		// Every vertex is bound to bone 0 with an identity bindpose, and LateUpdate maps that bone
		// to the head, so the vertices written there read as head-space positions.
		for(int i=0;i<singleBoneWeights.Length;i++)singleBoneWeights[i]=new BoneWeight{boneIndex0=0,weight0=1};
		_deformed.boneWeights=singleBoneWeights;
		_deformed.bindposes=new[]{Matrix4x4.identity};
		_ready=true;
	}

	/// <summary>
	/// Returns the centerline point for a station by linear interpolation between neighbouring
	/// stations, clamped to the first or last center outside their range.
	/// </summary>
	static Vector3 CenterAt(Vector3[] centers,float[] stations,float position)
	{
		if(position<=stations[0])return centers[0];
		for(int i=1;i<stations.Length;i++)
			if(position<=stations[i])return Vector3.Lerp(centers[i-1],centers[i],
				Mathf.InverseLerp(stations[i-1],stations[i],position));
		return centers[^1];
	}

	static int Index(RaptorModelData model,string name)
	{
		int i=Array.FindIndex(model.Nodes,n=>n.Name==name);
		if(i<0)throw new InvalidOperationException("Missing tongue rig node: "+name);
		return i;
	}

	void LateUpdate()
	{
		if(!_ready)return;
		if(Attack==null||!Attack.ShowExtendedTongue){Restore();return;}
		if(!_usingDeformed)
		{
			_renderer.sharedMesh=_deformed;
			_renderer.bones=new[]{_head};
			_usingDeformed=true;
		}
		Vector3 local=_head.InverseTransformPoint(Attack.VisualTip)-_pivot;
		float length=local.magnitude;
		// Turns the rest axis toward the target; for a near-zero distance, no turn is applied.
		Quaternion rotation=length>1e-7f?Quaternion.FromToRotation(_axis,local/length):Quaternion.identity;
		// The tip segment keeps up to its rest length and the shaft takes any extra. With
		// tipLength 0.3 and a distance of 1.0, the tip spans 0.3 and the shaft 0.7. With a
		// distance of 0.2, the shaft collapses onto the pivot and the tip spans 0.2.
		float shaftVisual=Mathf.Min(length,_tipLength),extraVisual=Mathf.Max(0f,length-shaftVisual);
		// Below the tip's rest length, strain drops under 1, so the tongue also thins in
		// proportion.
		float strain=Mathf.Clamp01(length/_tipLength);
		Bounds bounds=new Bounds(_renderer.transform.InverseTransformPoint(Muzzle),Vector3.zero);
		for(int i=0;i<_profile.Length;i++)
		{
			Vector3 v=_profile[i];float station=Vector3.Dot(v-_pivot,_axis);
			if(station>0)
			{
				Vector3 radial=v-_pivot-_axis*station;
				// The shaft end maps to extraVisual and the last tip station to extraVisual plus
				// shaftVisual, which is the full distance, so the tip reaches the target.
				float extended=station<_shaftLength
					?station/_shaftLength*extraVisual
					:extraVisual+(station-_shaftLength)/_tipLength*shaftVisual;
				// The weight stays small near the pivot, so vertices there keep their rest
				// direction and thickness and the mesh stays joined to the mouth.
				float weight=Mathf.SmoothStep(0f,1f,Mathf.Clamp01(station/_blendLength));
				Quaternion blended=Quaternion.Slerp(Quaternion.identity,rotation,weight);
				radial*=Mathf.Lerp(1f,strain,weight);
				v=_pivot+blended*(_axis*extended+radial);
			}
			// Bounds are gathered in renderer space from the muzzle and every output vertex,
			// because the stretched mesh can reach far outside the original bounds.
			_output[i]=v;bounds.Encapsulate(_renderer.transform.InverseTransformPoint(_head.TransformPoint(v)));
		}
		_deformed.vertices=_output;_deformed.RecalculateNormals();_deformed.RecalculateBounds();
		bounds.Expand(.02f);_renderer.localBounds=bounds;
		// Moves the grab socket onto the visual tip so it matches the drawn tongue.
		_socket.position=Attack.VisualTip;
	}

	internal void Restore()
	{
		if(!_ready||!_usingDeformed||_renderer==null)return;
		_renderer.sharedMesh=_original;_renderer.bones=_originalBones;_renderer.localBounds=_originalBounds;
		_usingDeformed=false;
	}
	void OnDisable()=>Restore();
	void OnDestroy(){Restore();if(_deformed!=null)Destroy(_deformed);}
}
