/*
 * Loads named bread meshes from a binary file and builds bread objects from them. The constructor
 * checks every count, vertex and index as it reads. Attach makes a child object that renders a
 * stored mesh with the shared material. Dispose destroys the meshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace EclipsePlaytestSeekerE7 {
sealed class BreadShapeBank:IDisposable {
 internal readonly Material Material;readonly Dictionary<string,Mesh> shapes=new Dictionary<string,Mesh>();
 /// <summary>
 /// The file holds a 4-character signature and a shape count of 1 to 16. Each shape then has a name
 /// length of 1 to 64, a UTF-8 name, vertex and index counts, per-vertex position, normal and UV
 /// floats, and int indices. Positions must be finite and within radius 10, normals near unit
 /// length, and indices in range. The file must end right after the last shape. Meshes with over
 /// 65535 vertices use 32-bit indices. On any failure the meshes made so far are destroyed and the
 /// error is rethrown.
 /// </summary>
 internal BreadShapeBank(string file,Material material){Material=material;try{using(var r=new BinaryReader(File.OpenRead(file))){if(new string(r.ReadChars(4))!="BFX1")throw new InvalidDataException("Bread effects signature");int count=r.ReadInt32();if(count<1||count>16)throw new InvalidDataException("Bread effects count");for(int s=0;s<count;s++){int length=r.ReadInt32();if(length<1||length>64)throw new InvalidDataException("Bread effect name");string name=Encoding.UTF8.GetString(r.ReadBytes(length));int vertexCount=r.ReadInt32();int indexCount=r.ReadInt32();if(vertexCount<3||vertexCount>100000||indexCount<3||indexCount>300000||indexCount%3!=0)throw new InvalidDataException("Bread effect dimensions");Vector3[] vertices=new Vector3[vertexCount];Vector3[] normals=new Vector3[vertexCount];Vector2[] uvs=new Vector2[vertexCount];for(int i=0;i<vertexCount;i++){vertices[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());normals[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());uvs[i]=new Vector2(r.ReadSingle(),r.ReadSingle());if(!Finite(vertices[i])||!Finite(normals[i])||!Finite(uvs[i].x)||!Finite(uvs[i].y)||vertices[i].sqrMagnitude>100||normals[i].sqrMagnitude<.9f||normals[i].sqrMagnitude>1.1f)throw new InvalidDataException("Bread effect vertex");}int[] triangles=new int[indexCount];for(int i=0;i<indexCount;i++){triangles[i]=r.ReadInt32();if(triangles[i]<0||triangles[i]>=vertexCount)throw new InvalidDataException("Bread effect triangle");}if(shapes.ContainsKey(name))throw new InvalidDataException("Duplicate bread effect");Mesh mesh=new Mesh{name="Breaditation_"+name,indexFormat=vertexCount>65535?IndexFormat.UInt32:IndexFormat.UInt16};shapes.Add(name,mesh);mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uvs;mesh.triangles=triangles;mesh.RecalculateBounds();mesh.RecalculateTangents();}if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Trailing bread effect bytes");}}catch{Dispose();throw;}}
 internal Mesh Get(string name){return shapes[name];}
 /// <summary>
 /// An unknown shape name throws KeyNotFoundException from the dictionary lookup. The new object
 /// takes the parent's layer and renders the shared mesh and material.
 /// </summary>
 internal GameObject Attach(Transform parent,string shape,float scale,Vector3 offset){var gameObject=new GameObject("Breaditation_"+shape);gameObject.transform.SetParent(parent,false);gameObject.transform.localPosition=offset;gameObject.transform.localScale=Vector3.one*scale;gameObject.layer=parent.gameObject.layer;gameObject.AddComponent<MeshFilter>().sharedMesh=Get(shape);gameObject.AddComponent<MeshRenderer>().sharedMaterial=Material;return gameObject;}
 static bool Finite(float f){return !float.IsNaN(f)&&!float.IsInfinity(f);} static bool Finite(Vector3 v){return Finite(v.x)&&Finite(v.y)&&Finite(v.z);}
 /// <summary>
 /// Clearing the dictionary means a later Get or Attach fails instead of using a destroyed mesh.
 /// </summary>
 public void Dispose(){foreach(var mesh in shapes.Values)if(mesh)UnityEngine.Object.Destroy(mesh);shapes.Clear();}
}}
