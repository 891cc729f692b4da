// Readers of the motion bank (EMB1) and skin mesh (ESM1) files: int32 little-endian, strings as int32 length 1..128 + UTF-8.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
namespace Eclipse.AdvancedSkins {
/// <summary>Bounds-checked reader: counts are checked against their range and the bytes left before anything is allocated.</summary>
sealed class Reader {
  readonly BinaryReader r; readonly Stream s; readonly string what;
  internal Reader(Stream stream,string what){
    if(stream==null)throw new ArgumentNullException(nameof(stream));
    // A stream that cannot seek is first copied into memory, so Length and Position are available
    // for the bounds checks.
    if(!stream.CanSeek){var m=new MemoryStream();stream.CopyTo(m);m.Position=0;stream=m;}
    // The BinaryReader is built with leaveOpen set to true, so the reader does not close the
    // stream.
    s=stream;r=new BinaryReader(stream,Encoding.UTF8,true);this.what=what;
  }
  internal Exception Bad(string detail)=>new InvalidDataException(what+": "+detail);
  internal long Left=>s.Length-s.Position;
  void Need(long bytes){if(bytes>Left)throw Bad("truncated");}
  internal void Signature(string sig){Need(4);if(Encoding.ASCII.GetString(r.ReadBytes(4))!=sig)throw Bad("signature");}
  internal int Int(int min,int max,string field){Need(4);int v=r.ReadInt32();if(v<min||v>max)throw Bad(field+" "+v+" outside "+min+".."+max);return v;}
  /// <summary>
  /// bytesEach is the smallest possible size of one item, and the product is computed as a long.
  /// Example: 512 bones need at least 512*49 = 25088 bytes left.
  /// </summary>
  internal int Count(int min,int max,long bytesEach,string field){int n=Int(min,max,field);Need(n*bytesEach);return n;}
  internal byte Byte(){Need(1);return r.ReadByte();}
  internal float Float(string field){Need(4);float v=r.ReadSingle();if(!Rig.Finite(v))throw Bad(field+" not finite");return v;}
  internal V3 Vec(string field)=>new V3(Float(field),Float(field),Float(field));
  /// <summary>
  /// The UTF8Encoding is set to throw on invalid bytes, which turns bad text into a Bad error.
  /// Lengths run from 1 to 128 bytes.
  /// </summary>
  internal string Str(string field){int n=Count(1,128,1,field+" length");try{return new UTF8Encoding(false,true).GetString(r.ReadBytes(n));}catch(DecoderFallbackException){throw Bad(field+" not UTF-8");}}
  internal Pose Pose(string field){
    var p=Vec(field);var q=new Q4(Float(field),Float(field),Float(field),Float(field));
    // A quaternion whose squared length is below 1e-6 cannot be normalized, so it is rejected; any
    // other is normalized.
    float n=q.X*q.X+q.Y*q.Y+q.Z*q.Z+q.W*q.W;if(n<1e-6f)throw Bad(field+" rotation is zero");
    return new Pose(p,q.Normalized(),Vec(field));
  }
  internal void End(){if(Left!=0)throw Bad("trailing bytes");}
}
public sealed partial class MotionBank {
  /// <summary>EMB1: skinId; bones 1..512 (name, parent -1 or earlier, rest pos/rot/scale); clips 1..256 (id, length &gt; 0, loop byte,
  /// tracks with bone and keys of time + 10 floats in time order, cues of time and name); no trailing bytes.</summary>
  public static MotionBank Read(Stream stream){
    var r=new Reader(stream,"Motion bank");r.Signature("EMB1");
    // 49 bytes is the smallest bone: name length 4 + 1 byte, parent 4, and a pose of 10 floats
    // (40).
    string skin=r.Str("skin id");int nb=r.Count(1,512,49,"bone count");var bones=new MotionBone[nb];var names=new HashSet<string>();
    // The parent must be -1 or an earlier bone, which puts parents before children and rules out
    // cycles.
    for(int i=0;i<nb;i++){string name=r.Str("bone name");if(!names.Add(name))throw r.Bad("duplicate bone "+name);bones[i]=new MotionBone(name,r.Int(-1,i-1,"parent of "+name),r.Pose("rest of "+name));}
    // 18 bytes is the smallest clip: id 4 + 1, length 4, loop 1, track count 4 and cue count 4.
    int nc=r.Count(1,256,18,"clip count");var clips=new MotionClip[nc];var ids=new HashSet<string>();
    for(int c=0;c<nc;c++){
      string id=r.Str("clip id");if(!ids.Add(id))throw r.Bad("duplicate clip "+id);
      float length=r.Float("length of "+id);if(length<=0)throw r.Bad("length of "+id);
      byte loop=r.Byte();if(loop>1)throw r.Bad("loop flag of "+id);
      // 52 bytes is the smallest track: bone 4, key count 4 and one 44-byte key (time plus 10
      // floats).
      int nt=r.Count(0,nb,52,"track count of "+id);var tracks=new MotionTrack[nt];var used=new HashSet<int>();
      for(int t=0;t<nt;t++){
        int bone=r.Int(0,nb-1,"track bone of "+id);if(!used.Add(bone))throw r.Bad("duplicate track in "+id);
        int nk=r.Count(1,int.MaxValue,44,"key count of "+id);var keys=new MotionKey[nk];
        // Key times must lie within 0..length and may not decrease; equal times are allowed.
        for(int k=0;k<nk;k++){float time=r.Float("key time");if(time<0||time>length||(k>0&&time<keys[k-1].Time))throw r.Bad("key time in "+id);keys[k]=new MotionKey(time,r.Pose("key in "+id));}
        tracks[t]=new MotionTrack(bone,keys);
      }
      // 9 bytes is the smallest cue: time 4 and a name of 4 + 1.
      int nq=r.Count(0,int.MaxValue,9,"cue count of "+id);var cues=new MotionCue[nq];
      for(int q=0;q<nq;q++){float time=r.Float("cue time");if(time<0||time>length)throw r.Bad("cue time in "+id);cues[q]=new MotionCue(time,r.Str("cue name"));}
      clips[c]=new MotionClip(id,length,loop==1,tracks,cues);
    }
    r.End();return new MotionBank(skin,bones,clips);
  }
}
public static class SkinMesh {
  /// <summary>ESM1: vertex count 3..200000, index count 3..1200000 (multiple of 3), bone count and names equal to the bank's in order,
  /// per vertex position, normal, uv, 4 bone ids, 4 weights (sum 1 ± .002), then indices. Bone slots are the bank's bones;
  /// bindposes are the inverse rest world matrices.</summary>
  public static Mesh Read(Stream stream,MotionBank bank){
    if(bank==null)throw new ArgumentNullException(nameof(bank));
    var r=new Reader(stream,"Skin mesh");r.Signature("ESM1");
    int nv=r.Int(3,200000,"vertex count"),ni=r.Int(3,1200000,"index count");if(ni%3!=0)throw r.Bad("index count not a multiple of 3");
    // The bone count must equal the bank's exactly.
    int nb=bank.Bones.Length;r.Int(nb,nb,"bone count");
    for(int i=0;i<nb;i++)if(r.Str("bone name")!=bank.Bones[i].Name)throw r.Bad("bone "+i+" is not "+bank.Bones[i].Name);
    // Each vertex takes 64 bytes (position 12, normal 12, uv 8, bone ids 16, weights 16) and each
    // index 4. The sizes are multiplied as longs.
    if((long)nv*64+(long)ni*4>r.Left)throw r.Bad("truncated");
    var pos=new Vector3[nv];var nor=new Vector3[nv];var uv=new Vector2[nv];var bw=new BoneWeight[nv];
    for(int v=0;v<nv;v++){
      pos[v]=r.Vec("position").Unity;nor[v]=r.Vec("normal").Unity;uv[v]=new Vector2(r.Float("uv"),r.Float("uv"));
      int[] id=new int[4];float[] w=new float[4];for(int k=0;k<4;k++)id[k]=r.Int(0,nb-1,"bone id");
      for(int k=0;k<4;k++){w[k]=r.Float("weight");if(w[k]<0)throw r.Bad("negative weight");}
      // Example: weights .5, .3, .2 and .001 sum to 1.001 and pass.
      if(Math.Abs(w.Sum()-1)>.002f)throw r.Bad("weights of vertex "+v+" do not sum to 1");
      bw[v]=new BoneWeight{boneIndex0=id[0],boneIndex1=id[1],boneIndex2=id[2],boneIndex3=id[3],weight0=w[0],weight1=w[1],weight2=w[2],weight3=w[3]};
    }
    var tri=new int[ni];for(int i=0;i<ni;i++)tri[i]=r.Int(0,nv-1,"index");
    r.End();
    var world=new Matrix4x4[nb];
    // World rest matrices are built parent-first, which the bank's parent order guarantees.
    for(int i=0;i<nb;i++){var b=bank.Bones[i];var local=Matrix4x4.TRS(b.Rest.Position.Unity,b.Rest.Rotation.Unity,b.Rest.Scale.Unity);world[i]=b.Parent<0?local:world[b.Parent]*local;}
    // Meshes over 65535 vertices need 32-bit indices, because 16-bit ones reach only 0..65535.
    var mesh=new Mesh{name=bank.SkinId+"Mesh",indexFormat=nv>65535?IndexFormat.UInt32:IndexFormat.UInt16};
    // Each bindpose is the inverse of its bone's rest world matrix, so bones at rest reproduce the
    // stored vertex positions.
    mesh.vertices=pos;mesh.normals=nor;mesh.uv=uv;mesh.triangles=tri;mesh.boneWeights=bw;mesh.bindposes=world.Select(m=>m.inverse).ToArray();mesh.RecalculateBounds();
    return mesh;
  }
}
}
