/*
 * Adds the jetpack belly blend shape to the raptor body mesh from an embedded binary payload, and
 * every check that can throw runs before the mesh is changed. Install requires the Belly_Size
 * shape to exist and no Belly_Jetpack shape yet, and returns the new shape index.
 */
using System;
using System.IO;
using UnityEngine;

namespace LethalRaptor;

internal static class RaptorJetpackMorph
{
 internal const string Name="Belly_Jetpack";const string Resource="LethalRaptor.BellyJetpack.blend";
 internal static int Install(RaptorModelData data)
 {
  Mesh mesh=null;
  // Only one skin mesh whose name starts with Raptor_Body is allowed; a second match throws.
  foreach(var skin in data.Skins)if(skin.Mesh.name.StartsWith("Raptor_Body",StringComparison.Ordinal)){if(mesh!=null)throw new InvalidDataException("Multiple raptor body meshes.");mesh=skin.Mesh;}
  if(mesh==null||mesh.GetBlendShapeIndex("Belly_Size")<0)throw new InvalidDataException("Belly_Size must be installed before Belly_Jetpack.");
  if(mesh.GetBlendShapeIndex(Name)>=0)throw new InvalidDataException("Duplicate Belly_Jetpack shape.");
  using Stream raw=typeof(RaptorJetpackMorph).Assembly.GetManifestResourceStream(Resource)??throw new InvalidDataException("Missing authored Belly_Jetpack shape payload.");
  using BinaryReader reader=new(raw);
  // Layout is an 8-byte ASCII header and an int32 vertex count, then 24 bytes per vertex: a
  // position delta and a normal delta.
  if(System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8))!="LRJETP01")throw new InvalidDataException("Invalid Belly_Jetpack payload header.");
  int count=reader.ReadInt32();if(count!=mesh.vertexCount||count!=52755)throw new InvalidDataException($"Jetpack shape corner count mismatch: {count} vs {mesh.vertexCount}.");
  Vector3[] positions=new Vector3[count],normals=new Vector3[count];int changed=0;
  // A position delta over about 0.71 (squared 0.5) or a normal delta over 4 throws. A vertex
  // counts as changed when its offset exceeds 1e-5.
  for(int i=0;i<count;i++){Vector3 position=ReadVec(reader),normal=ReadVec(reader);if(!Finite(position)||!Finite(normal)||position.sqrMagnitude>.5f||normal.sqrMagnitude>16)throw new InvalidDataException("Invalid Jetpack delta at corner "+i);if(position.sqrMagnitude>1e-10f)changed++;positions[i]=position;normals[i]=normal;}
  // Trailing bytes, or fewer than 1000 moved vertices, reject the payload.
  if(raw.Position!=raw.Length||changed<1000)throw new InvalidDataException("Jetpack shape is empty or incomplete.");
  // One frame at weight 100 matches the 0 to 100 range animated in flight, and the tangent deltas
  // are zero.
  mesh.AddBlendShapeFrame(Name,100,positions,normals,new Vector3[count]);
  int index=mesh.GetBlendShapeIndex(Name);if(index<0)throw new InvalidDataException("Belly_Jetpack failed to install.");
  RaptorPlugin.Log.LogInfo($"[JetpackFlight] installed authored Belly_Jetpack: {changed} affected mesh corners; independent of normal fullness.");
  return index;
 }
 static Vector3 ReadVec(BinaryReader reader){return new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());}
 static bool Finite(Vector3 v){return float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);}
}
