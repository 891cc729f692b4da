/*
 * Adds a playtest Huntress skin at runtime. Once the body catalog is ready, a static initializer
 * steps a coroutine that finds Huntress's model and waits on Addressables for the base skin's
 * parameters, reference mesh, template material and the HGStandard shader, all under a shared
 * real-time deadline. For each design it then builds a mesh from a binary file and a material from
 * PNGs in the plugin folder, and appends the resulting SkinDefs to the model's
 * ModelSkinController. Awake must run first, because it sets the static instance and the asset
 * folder. SyncDisplaySkins copies the finished skin list onto the character-select display model
 * only after registration has set the registered flag.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;

namespace HuntressBananaHuntressStandalone
{
	[BepInPlugin(Guid, "Huntress Banana Huntress Playtest", Version)]
	[BepInDependency(R2API.R2API.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency(LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
	public sealed class HuntressLiquidAssetsPlaytest : BaseUnityPlugin
	{
		public const string Guid = "eclipseplaytest.huntress.e6";
		public const string Version = "0.2.4";
		/// <summary>
		/// Set in Awake; the static initializer reaches instance state through it and does nothing
		/// while it is still null.
		/// </summary>
		private static HuntressLiquidAssetsPlaytest instance;
		/// <summary>
		/// An absolute Time.realtimeSinceStartup value, set 45 seconds ahead when registration
		/// starts and checked by every Addressables wait loop.
		/// </summary>
		private float registrationDeadline;

		private sealed class Design
		{
			public string Slug;
			public string Name;
			/// <summary>
			/// CreateIcon indexes this with values 0 to 3, so each design needs at least four
			/// colors.
			/// </summary>
			public Color32[] Colors;
			public Design(string slug, string name, Color32[] colors)
			{ Slug = slug; Name = name; Colors = colors; }
		}

		/// <summary>
		/// Each entry yields one SkinDef; its slug names the folder skins/&lt;slug&gt; and forms
		/// the name token.
		/// </summary>
		private static readonly Design[] Designs = new[]
		{
			new Design("banana-huntress", "Huntress - Banana Huntress (Playtest)", new[]
				{ new Color32(86,91,78,255), new Color32(42,47,51,255), new Color32(151,160,160,255), new Color32(60,153,146,255) })
		};

		private string folder;
		/// <summary>
		/// skin, mesh and material are overwritten on each design pass, so after registration they
		/// hold only the last design's objects.
		/// </summary>
		private SkinDef skin;
		private Mesh mesh;
		private Material material;
		private GameObject modelPrefab;
		private int rendererIndex;
		/// <summary>
		/// Gates SyncDisplaySkins so the display is not touched before the model's skin list has
		/// been extended.
		/// </summary>
		private bool registered;
		/// <summary>
		/// Keeps every Addressables handle this class opens, so the loaded assets stay referenced
		/// by the plugin.
		/// </summary>
		private readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle> retainedAssets = new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle>();

		private void Awake()
		{
			// All skin asset paths below are resolved relative to the plugin DLL's directory.
			folder = Path.GetDirectoryName(Info.Location);
			instance = this;
			// Makes SkinCatalog's initialization wait for this class's SystemInitializer, so the
			// new skins are already in the model's list when the catalog is built.
			SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(HuntressLiquidAssetsPlaytest));
			// Both events call the same method; repeated calls are harmless because each one
			// rebuilds the display list from the model's list.
			RoR2Application.onLoad += SyncDisplaySkins;
			MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
		}

		/// <summary>
		/// Runs after BodyCatalog so that FindBodyPrefab can resolve HuntressBody.
		/// </summary>
		[SystemInitializer(typeof(BodyCatalog))]
		private static IEnumerator InitializeSkin()
		{
			if (!instance) yield break;
			instance.registrationDeadline = Time.realtimeSinceStartup + 45f;
			IEnumerator routine = instance.RegisterAsync();
			// C# forbids yield return inside a try that has a catch, so MoveNext is wrapped on its
			// own; any exception is logged and ends registration without breaking startup, and
			// each inner yield costs one frame.
			while (true)
			{
				bool ok;
				try { ok = routine.MoveNext(); }
				catch (Exception e) { instance.Logger.LogError("ECLIPSEPLAYTEST_HUNTRESS_E6_REGISTRATION_FAILED: " + e); break; }
				if (!ok) break;
				yield return null;
			}
			(routine as IDisposable)?.Dispose();
		}

		private IEnumerator RegisterAsync()
		{
			Logger.LogInfo("ECLIPSEPLAYTEST_HUNTRESS_E6_REGISTRATION_BEGIN async loader " + Version);
			var body = BodyCatalog.FindBodyPrefab("HuntressBody");
			if (!body) throw new InvalidOperationException("HuntressBody is missing.");
			modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
			var modelSkins = modelPrefab.GetComponent<ModelSkinController>();
			// If a skin with this name is already present, registration stops so nothing is
			// appended twice.
			if (modelSkins.skins.Any(s => s && s.name == "skinHuntressLiquidAssetsPlaytest_liquid-assets")) yield break;

			// The first skin is the template: its parameters supply the renderer info and mesh
			// data, and it becomes the new skin's base skin.
			var baseSkin = modelSkins.skins[0];
			var skinParams = baseSkin.skinDefParams;
			if (!skinParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
			{
				var loadRequest = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
				retainedAssets.Add(loadRequest);
				// Waits one frame per check; CheckLoadDeadline throws a TimeoutException once the
				// deadline passes, which the catch in InitializeSkin logs.
				while (!loadRequest.IsDone) { CheckLoadDeadline("skin parameters"); yield return null; }
				skinParams = loadRequest.Result;
			}
			if (!skinParams) throw new InvalidOperationException("Huntress's base skin parameters are unavailable.");

			var renderers = EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, skinParams);
			// First throws if no renderer named HuntressMesh has exactly 69 bones including one
			// named head; ReadMesh requires the same bone count.
			var target = renderers.First(r => r.name == "HuntressMesh" && r.bones.Length == 69 &&
				r.bones.Any(b => b && b.name == "head"));
			EclipseSkinRuntimeFix.HuntressMaterialProbe.Attach(target);
			rendererIndex = Array.IndexOf(renderers, target);
			Mesh reference = target.sharedMesh;
			// The renderer's sharedMesh can be empty when the base skin supplies the mesh through
			// a replacement, directly or by address.
			if (!reference)
			{
				var replacement = skinParams.meshReplacements.First(r => r.renderer == target);
				reference = replacement.mesh;
				if (!reference)
				{
					var loadRequest = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
					retainedAssets.Add(loadRequest);
					while (!loadRequest.IsDone) { CheckLoadDeadline("reference mesh"); yield return null; }
					reference = loadRequest.Result;
				}
			}
			// The new mesh reuses the reference's bindposes, so their count must match the
			// renderer's bones.
			if (!reference || reference.bindposes.Length != target.bones.Length)
				throw new InvalidOperationException("The installed Huntress bind pose does not match the renderer.");
			var rendererInfo = skinParams.rendererInfos.First(r => r.renderer == target);
			Material templateMaterial = rendererInfo.defaultMaterial;
			if (!templateMaterial && rendererInfo.defaultMaterialAddress != null)
			{
				var loadRequest = Addressables.LoadAssetAsync<Material>(rendererInfo.defaultMaterialAddress.RuntimeKey);
				retainedAssets.Add(loadRequest);
				while (!loadRequest.IsDone) { CheckLoadDeadline("material"); yield return null; }
				templateMaterial = loadRequest.Result;
			}
			// Falls back to the renderer's own material when the skin parameters give neither a
			// material nor an address.
			if (!templateMaterial) templateMaterial = target.sharedMaterial;
			if (!templateMaterial || !templateMaterial.shader)
				throw new InvalidOperationException("Huntress's game shader is unavailable.");
			var shaderRequest = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader");
			retainedAssets.Add(shaderRequest);
			while (!shaderRequest.IsDone) { CheckLoadDeadline("HGStandard shader"); yield return null; }
			if (shaderRequest.Status != AsyncOperationStatus.Succeeded || !shaderRequest.Result)
				throw new InvalidOperationException("ECLIPSE_HUNTRESS_SHADER_LOAD_FAILED HGStandard");
			Shader hgStandard = shaderRequest.Result;

			var variantSkins = new List<SkinDef>();
			foreach (var design in Designs)
			{
				string maps = Path.Combine(folder, "skins", design.Slug);
				// Bone indices in the file are remapped onto the target renderer's bones and
				// paired with the reference bindposes.
				mesh = ReadMesh(Path.Combine(maps, "model.meshbin"), target, reference);
				mesh.name = "HuntressLiquidAssetsPlaytest_" + design.Slug;
				material = new Material(hgStandard) { name = "matHuntressLiquidAssetsPlaytest_" + design.Slug };
				// Albedo and emission are read as sRGB, the normal map as linear.
				material.SetTexture("_MainTex", ReadTexture(Path.Combine("skins", design.Slug, "albedo-spec.png"), false));
				material.SetTexture("_NormalTex", ReadTexture(Path.Combine("skins", design.Slug, "normal.png"), true));
				if (!material.HasProperty("_MainTex") || !material.GetTexture("_MainTex"))
				{
					throw new InvalidOperationException("ECLIPSE_HUNTRESS_ALBEDO_BINDING_FAILED " + design.Slug);
				}
				material.SetTextureScale("_MainTex", Vector2.one);
				material.SetTextureOffset("_MainTex", Vector2.zero);
				material.SetColor("_EmColor", Color.white);
				material.SetColor("_Color", Color.white);
				// The normal map is bound, but its strength is set to zero.
				material.SetFloat("_NormalStrength", 0f);
				material.SetFloat("_Smoothness", 0.15f);
				material.SetFloat("_SpecularStrength", 0.2f);
				material.SetFloat("_SpecularExponent", 4f);
				material.SetFloat("_EmPower", 1f);
				material.SetTexture("_EmTex", ReadTexture(Path.Combine("skins", design.Slug, "emission.png"), false));
				material.SetFloat("_Cull", 2f);
				material.SetFloat("_ZWrite", 1f);
				material.SetFloat("_DitherOn", 1f);
				material.EnableKeyword("DITHER");
				material.DisableKeyword("LIMBREMOVAL");
				material.SetFloat("_LimbRemovalOn", 0f);
				Logger.LogInfo("ECLIPSE_HUNTRESS_MATERIAL_READY skin=" + design.Slug + " shader=" + material.shader.name +
					" albedo=" + material.GetTexture("_MainTex").name);
				// Starts from the base renderer's info so its other fields carry over; only the
				// material and its address are replaced.
				var materialInfo = rendererInfo;
				materialInfo.defaultMaterial = material;
				materialInfo.defaultMaterialAddress = new AssetReferenceT<Material>("");
				var params_ = ScriptableObject.CreateInstance<SkinDefParams>();
				params_.rendererInfos = new[] { materialInfo };
				var replacements = new List<SkinDefParams.MeshReplacement> { new SkinDefParams.MeshReplacement
					{ renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") } };
				// Each bow and scarf renderer gets a mesh with no vertices or triangles.
				foreach (var extra in renderers.Where(r => r.name == "BowMesh" || r.name == "HuntressScarfMesh"))
				{
					// Empty meshes hide the optional overlays.
					var empty = new Mesh { name = "HuntressLiquidAssetsPlaytest_hidden_" + extra.name };
					empty.vertices = new Vector3[0];
					empty.triangles = new int[0];
					replacements.Add(new SkinDefParams.MeshReplacement
						{ renderer = extra, mesh = empty, meshAddress = new AssetReferenceT<Mesh>("") });
				}
				params_.meshReplacements = replacements.ToArray();

				skin = ScriptableObject.CreateInstance<SkinDef>();
				skin.name = "skinHuntressLiquidAssetsPlaytest_liquid-assets";
				// For example, the slug banana-huntress gives the token
				// ECLIPSEPLAYTEST_HUNTRESS_E6_BANANA_HUNTRESS.
				skin.nameToken = "ECLIPSEPLAYTEST_HUNTRESS_E6_" + design.Slug.ToUpperInvariant().Replace('-', '_');
				LanguageAPI.Add(skin.nameToken, design.Name);
				skin.icon = CreateIcon(design.Colors);
				// No unlockable is assigned, so the skin is logged as unlocked.
				skin.unlockableDef = null;
				skin.rootObject = modelPrefab;
				skin.baseSkins = new[] { baseSkin };
				skin.skinDefParams = params_;
				variantSkins.Add(skin);
				Logger.LogInfo("ECLIPSEPLAYTEST_HUNTRESS_E6_PREPARED name=" + design.Name +
					" vertices=" + mesh.vertexCount + " triangles=" + (mesh.triangles.Length / 3) + " unlocked=true");
				// Yielding after each design spreads the work over frames and lets the outer loop
				// catch failures per step.
				yield return null;
			}
			// Concat adds the new skins after the existing ones, so the index of each original
			// skin stays the same.
			modelSkins.skins = modelSkins.skins.Concat(variantSkins).ToArray();
			// Set only after the list has been extended, so SyncDisplaySkins never copies a
			// partial list.
			registered = true;
			Logger.LogInfo("ECLIPSEPLAYTEST_HUNTRESS_E6_REGISTERED count=" + variantSkins.Count + " version=" + Version);
		}

		private void CheckLoadDeadline(string asset)
		{
			// Returns quietly until the deadline; after that, the next wait throws.
			if (Time.realtimeSinceStartup <= registrationDeadline) return;
			throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin.");
		}

		private void SyncDisplaySkins()
		{
			if (!registered) return;
			var survivor = SurvivorCatalog.allSurvivorDefs
				.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "HuntressBody");
			if (!survivor || !survivor.displayPrefab) return;
			// Searches inactive children too, because the include-inactive argument is true.
			var display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
			if (!display) return;
			EclipseSkinRuntimeFix.HuntressMaterialProbe.Attach(EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(display, true, null)
				.FirstOrDefault(r => r.name == "HuntressMesh"));

			// Only the display prefab's local skin list is updated.
			var displaySkins = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();
			// Cloning gives the display its own array, so later changes to either list stay
			// separate.
			displaySkins.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
			Logger.LogInfo("ECLIPSEPLAYTEST_HUNTRESS_E6_DISPLAY_READY skins=" + displaySkins.skins.Length);
		}

		private Texture2D ReadTexture(string name, bool linear)
		{
			// The 2x2 size is a placeholder that LoadImage replaces with the PNG's dimensions;
			// mipmaps are enabled, and linear controls color-space sampling.
			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
			if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, name)), false))
				throw new InvalidDataException("Cannot decode " + name);
			return texture;
		}

		/// <summary>
		/// The file is read in this order: the HEP1 signature, vertex/index/bone counts,
		/// length-prefixed UTF-8 bone names, then per vertex position, normal, UV, four bone
		/// indices and four weights, then the triangle indices.
		/// </summary>
		private Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
		{
			using (var reader = new BinaryReader(File.OpenRead(path)))
			{
				string signature = new string(reader.ReadChars(4));
				if (signature != "HEP1")
					throw new InvalidDataException("Invalid mesh signature.");
				int vertexCount = reader.ReadInt32();
				int indexCount = reader.ReadInt32();
				int boneCount = reader.ReadInt32();
				// Caps protect against corrupt headers: at least one triangle, at most 200000
				// vertices and 1200000 indices, whole triangles only, and exactly 69 bones.
				if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 1200000 ||
					indexCount % 3 != 0 || boneCount != 69)
					throw new InvalidDataException("Invalid mesh dimensions.");
				// Maps each file bone index to the renderer bone with the same name; a name the
				// renderer lacks rejects the file.
				var map = new int[boneCount];
				for (int i = 0; i < boneCount; i++)
				{
					int length = reader.ReadInt32();
					if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
					string name = Encoding.UTF8.GetString(reader.ReadBytes(length));
					map[i] = Array.FindIndex(renderer.bones, t => t && t.name == name);
					if (map[i] < 0) throw new InvalidDataException("Missing reference bone: " + name);
				}
				var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
				for (int i = 0; i < vertexCount; i++)
				{
					vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
					normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
					uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
					var index = new int[4]; for (int j = 0; j < 4; j++) { int b = reader.ReadInt32(); if (b < 0 || b >= boneCount) throw new InvalidDataException("Bone out of range."); index[j] = map[b]; }
					var value = new float[4]; for (int j = 0; j < 4; j++) value[j] = reader.ReadSingle();
					// Weights must be non-negative and sum to 1 within 0.002; for example 0.5,
					// 0.3, 0.2, 0 passes, while 0.5, 0.5, 0.01, 0 sums to 1.01 and fails.
					if (value.Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0) || Math.Abs(value.Sum() - 1f) > 0.002f) throw new InvalidDataException("Invalid skin weight.");
					if (!Finite(vertices[i]) || !Finite(normals[i])) throw new InvalidDataException("Non-finite vertex.");
					weights[i] = new BoneWeight { boneIndex0 = index[0], boneIndex1 = index[1], boneIndex2 = index[2], boneIndex3 = index[3], weight0 = value[0], weight1 = value[1], weight2 = value[2], weight3 = value[3] };
				}
				var triangles = new int[indexCount];
				for (int i = 0; i < indexCount; i++) { triangles[i] = reader.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Triangle out of range."); }
				// The file must end exactly after the triangle indices; extra bytes are an error.
				if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
				// Above 65535 vertices, 16-bit indices can no longer address every vertex, so
				// 32-bit indices are used.
				var result = new Mesh { name = "CommandoHuntressLiquidAssetsPlaytest", indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
				// Triangles are assigned last so Unity checks them against vertices that are
				// already set.
				result.vertices = vertices; result.normals = normals; result.uv = uvs; result.boneWeights = weights; result.bindposes = reference.bindposes; result.triangles = triangles;
				result.RecalculateBounds(); result.RecalculateTangents();
				return result;
			}
		}

		/// <summary>
		/// A NaN or infinite component makes the sum NaN or infinite; a sum that overflows is
		/// rejected too.
		/// </summary>
		private static bool Finite(Vector3 v) { return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z); }

		private static Sprite CreateIcon(Color32[] colors)
		{
			var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
			var pixels = new Color32[64 * 64];
			for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
				// The two diagonals split the square into four triangles: q is 0 for the top, 1
				// for the left, 2 for the right and 3 for the bottom (texture y grows upward). For
				// example, x=10, y=30 gives y>x and y<=53, so q=1.
				int q = y > x ? (y <= 63 - x ? 1 : 0) : (y > 63 - x ? 2 : 3);
				// A 2-pixel grey frame and the two diagonal lines are drawn over the colors.
				pixels[y * 64 + x] = x < 2 || x > 61 || y < 2 || y > 61 || Math.Abs(y - x) < 2 || Math.Abs(y - (63 - x)) < 2 ? new Color32(48, 48, 48, 255) : colors[q];
			}
			// Apply(false, true) uploads the pixels without mipmaps and makes the texture
			// non-readable.
			texture.SetPixels32(pixels); texture.Apply(false, true); return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
		}
	}
}
