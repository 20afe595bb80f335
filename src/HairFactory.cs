/*
 * Builds each hair item and keeps it fitted at run time. HairFactory.Add reads a style's two
 * embedded fits and builds meshes against the player's body skeleton. It then clones the base hair
 * prefab through Jotunn, swaps in the first mesh and the materials, and hangs a HairFit on it.
 * Finally it registers the item and records the style's hash and rig in HairFit's static tables.
 * The item only counts as ours if Register has run before the game equips it. A Harmony postfix on
 * VisEquipment.UpdateEquipmentVisuals then rigs sway bones once per worn instance and shows the
 * fit for the current body model. HairSwayDriver steps that rig every frame with smoothed wind.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LongHairstyles
{
    internal static class HairFactory
    {
        /// <summary>
        /// The plugin's own assembly, whose manifest resources ReadText searches.
        /// </summary>
        private static readonly Assembly Self = typeof(HairFactory).Assembly;
        private static readonly Color Gold = new Color(1f, 0.78f, 0.25f, 1f);
        private static readonly Color RibbonRed = new Color(0.6f, 0.06f, 0.08f, 1f);

        /// <summary>
        /// Created on first use and shared by every style. The Unity null check recreates them if
        /// they are destroyed.
        /// </summary>
        private static Material _accessoryMaterial;
        private static Material _ribbonMaterial;

        /// <summary>
        /// Both fits are parsed and built before the prefab is cloned, so a missing or bad resource
        /// throws before any item exists. Every failure throws rather than skipping the style.
        /// </summary>
        public static void Add(HairDef def, VisEquipment player, bool diagnostics)
        {
            var renderer = player.m_bodyModel;
            // One set of bind poses serves both fits.
            var bindPoses = BindPoses(player);

            var datasets = new HairMesh.Data[2];
            var meshes = new Mesh[2];
            // Shape 0 and shape 1 are the fits the postfix picks by the body model index.
            for (int shape = 0; shape < 2; shape++)
            {
                datasets[shape] = HairMesh.Parse(def.Id, ReadText($"{def.Id}.{shape}.hair"));
                meshes[shape] = HairMesh.Build(datasets[shape], player.transform, renderer.bones, bindPoses);
                meshes[shape].name = $"{def.Id}_{shape}";
            }

            // Both fits share one renderer and one material array. For example, a fit 1 with three
            // submeshes against a fit 0 with two would draw its third submesh with no material.
            if (datasets[0].Positions.Length != datasets[1].Positions.Length || meshes[0].subMeshCount != meshes[1].subMeshCount)
                throw new InvalidOperationException($"The two fits of {def.Id} differ in size; run tools\\art\\Hair.cs again.");

            var item = new CustomItem(def.Id, def.BasePrefab);
            if (!item.ItemPrefab)
                throw new InvalidOperationException($"Could not clone {def.BasePrefab}.");

            var attach = item.ItemPrefab.transform.Find("attach_skin");
            if (!attach)
                throw new InvalidOperationException($"{def.BasePrefab} has no 'attach_skin' child.");

            var skins = attach.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length != 1)
                throw new InvalidOperationException($"{def.BasePrefab} has {skins.Length} skinned meshes; one was expected.");

            // A cloth style also carries a script that simulates its cloth, which this mesh has no part in.
            var scripts = attach.GetComponentsInChildren<MonoBehaviour>(true);
            // A null or destroyed entry in the list is named "a missing script".
            if (scripts.Length > 0)
                throw new InvalidOperationException($"{def.BasePrefab} carries {string.Join(", ", scripts.Select(script => script ? script.GetType().Name : "a missing script"))}; use a base style without cloth.");

            // The clone's own material is read before the mesh is swapped and becomes the material
            // of submesh 0.
            var hairMaterial = skins[0].sharedMaterial;
            // The prefab starts on fit 0, matching Shown = 0 below. The postfix swaps in the other
            // fit when needed.
            skins[0].sharedMesh = meshes[0];

            // Uses the body's root bone, or its first bone if it has none.
            var rootBone = renderer.rootBone ? renderer.rootBone : renderer.bones[0];
            skins[0].localBounds = HairMesh.BoundsFor(datasets[0], player.transform, rootBone);
            // Submesh 0 gets the hair material, 1 gets gold, and 2 and above get ribbon. With four
            // submeshes the array is hair, gold, ribbon, ribbon.
            skins[0].sharedMaterials = Enumerable.Range(0, meshes[0].subMeshCount).Select(m => m == 1 ? AccessoryMaterial() : m == 0 ? hairMaterial : RibbonMaterial()).ToArray();

            // Fields set on the prefab's HairFit are copied to every instance the game spawns, so
            // the postfix finds Style, Renderer and Meshes there.
            var fit = attach.gameObject.AddComponent<HairFit>();
            fit.Style = def.Id;
            fit.Renderer = skins[0];
            fit.Meshes = meshes;
            fit.Shown = 0;

            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_name = def.Name;

            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException($"Jotunn refused to add {def.Id}.");

            HairFit.Register(def.Id, datasets[0].Rig);

            // Only feeds the log line below.
            var hiding = data.m_helmetHairSettings == null || data.m_helmetHairSettings.Count == 0
                ? "none"
                : string.Join(", ", data.m_helmetHairSettings.Select(setting => $"{setting.m_setting} shows {(setting.m_hairPrefab ? setting.m_hairPrefab.name : "nothing")}"));

            LongHairstylesPlugin.Log.LogInfo(
                $"Added {def.Id} (\"{def.Name}\"): copied from {def.BasePrefab}, {datasets[0].Positions.Length} vertices, {datasets[0].TriangleCount} triangles, " +
                "hair material " + (hairMaterial ? hairMaterial.name + " (" + hairMaterial.shader.name + ")" : "missing") +
                (meshes[0].subMeshCount > 1 ? ", accessory material on " + AccessoryMaterial().shader.name : "") +
                $", {datasets[0].Rig.Names.Length} sway bones in {datasets[0].Rig.Chains.Length} chains, tool tier {data.m_toolTier}, under a helmet: {hiding}");

            if (diagnostics)
            {
                var bounds = skins[0].localBounds;
                LongHairstylesPlugin.Log.LogInfo(
                    $"[test] {def.Id}: bounds in the root bone's space centre ({bounds.center.x:0.###}, {bounds.center.y:0.###}, {bounds.center.z:0.###}) size ({bounds.size.x:0.###}, {bounds.size.y:0.###}, {bounds.size.z:0.###}); " +
                    "bones used: " + string.Join(", ", datasets[0].Bones));
            }
        }

        /// <summary>
        /// Prefers the bind poses of the first model's mesh, or else the renderer's mesh, when that
        /// mesh is readable and has one pose per bone. Otherwise it builds each pose as bone
        /// world-to-local times renderer local-to-world. Those built poses match the mesh only if
        /// the bones stand in their bind pose at this call.
        /// </summary>
        private static Matrix4x4[] BindPoses(VisEquipment player)
        {
            var renderer = player.m_bodyModel;
            var mesh = player.m_models != null && player.m_models.Length > 0 && player.m_models[0].m_mesh
                ? player.m_models[0].m_mesh
                : renderer.sharedMesh;

            try
            {
                if (mesh && mesh.isReadable)
                {
                    var bindposes = mesh.bindposes;
                    // A count mismatch falls through to the computed poses without a warning.
                    if (bindposes.Length == renderer.bones.Length)
                        return bindposes;
                }
            }
            catch (Exception e)
            {
                LongHairstylesPlugin.Log.LogWarning($"The body mesh's bind poses could not be read ({e.Message}); they are worked out from the skeleton.");
            }

            var toWorld = renderer.transform.localToWorldMatrix;
            return renderer.bones.Select(bone => bone.worldToLocalMatrix * toWorld).ToArray();
        }

        /// <summary>A gold metal for the accessories. The shader is the Standard shader the game's root crown uses.</summary>
        private static Material AccessoryMaterial()
        {
            if (_accessoryMaterial)
                return _accessoryMaterial;

            // Looks for the shader in order: on the root crown's renderers, then among all loaded
            // shaders, then through Shader.Find. It throws if none is found.
            Shader shader = null;
            var helmet = PrefabManager.Instance.GetPrefab("HelmetRootCrown");
            if (helmet)
            {
                shader = helmet.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .Where(material => material && material.shader && material.shader.name == "Standard")
                    .Select(material => material.shader)
                    .FirstOrDefault();
            }

            if (!shader)
                shader = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(candidate => candidate && candidate.name == "Standard");
            if (!shader)
                shader = Shader.Find("Standard");
            if (!shader)
                throw new InvalidOperationException("The game's Standard shader was not found.");

            _accessoryMaterial = new Material(shader) { name = "SkaHairAccessory", color = Gold };
            _accessoryMaterial.SetFloat("_Metallic", 1f);
            _accessoryMaterial.SetFloat("_Glossiness", 0.72f);
            return _accessoryMaterial;
        }

        /// <summary>Red ribbon fabric: the accessory material with no metal and a low gloss.</summary>
        private static Material RibbonMaterial()
        {
            if (_ribbonMaterial)
                return _ribbonMaterial;

            // Copies the accessory material's shader and settings, then overrides the colour,
            // metal and gloss.
            _ribbonMaterial = new Material(AccessoryMaterial()) { name = "SkaHairRibbon", color = RibbonRed };
            _ribbonMaterial.SetFloat("_Metallic", 0f);
            _ribbonMaterial.SetFloat("_Glossiness", 0.25f);
            return _ribbonMaterial;
        }

        /// <summary>
        /// Matches the resource by the suffix "." + file, ignoring case. The leading dot stops
        /// "AHairSkaRopeBraid.0.hair" from matching "HairSkaRopeBraid.0.hair". The first match
        /// wins.
        /// </summary>
        private static string ReadText(string file)
        {
            var name = Self.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + file, StringComparison.OrdinalIgnoreCase));
            if (name == null)
                throw new FileNotFoundException($"{file} is not embedded in the plugin. Run tools\\art\\Hair.cs, then build again.");

            using (var stream = Self.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }

    /// <summary>Which mesh a hair item wears. The game's hair table selects by prefab-name hash, so the style is stored on the item's prefab instance and the right mesh is shown when the game instantiates it.</summary>
    public class HairFit : MonoBehaviour
    {
        /// <summary>
        /// Public fields are copied when the prefab is instantiated. _rigged is private, so each
        /// new instance starts unrigged.
        /// </summary>
        public string Style = "";
        public SkinnedMeshRenderer Renderer;
        public Mesh[] Meshes = new Mesh[0];
        public int Shown;
        public bool Reported;

        /// <summary>
        /// Holds the stable hashes of registered prefab names, compared with the game's current
        /// hair item hash. Rigs is keyed by the same names, which HairFit.Style holds.
        /// </summary>
        private static readonly HashSet<int> Hashes = new HashSet<int>();
        private static readonly Dictionary<string, HairMesh.Rig> Rigs = new Dictionary<string, HairMesh.Rig>();

        private bool _rigged;

        public static bool Diagnostics;

        /// <summary>
        /// Registering a name twice keeps one hash and replaces the earlier rig.
        /// </summary>
        public static void Register(string prefabName, HairMesh.Rig rig)
        {
            Hashes.Add(prefabName.GetStableHashCode());
            Rigs[prefabName] = rig;
        }

        /// <summary>
        /// Does nothing for a style with no registered rig or no sway bones. The sim's bones are
        /// appended after the existing ones, so the mesh's existing bone indices still point at the
        /// same bones. If building the sim throws, the error is logged and the bones are left as
        /// they were.
        /// </summary>
        private void Rig()
        {
            if (!Rigs.TryGetValue(Style, out var rig) || rig.Names.Length == 0)
                return;

            try
            {
                var bones = Renderer.bones;
                var sim = new HairSwaySim(rig, bones);

                Renderer.bones = bones.Concat(sim.Bones).ToArray();
                gameObject.AddComponent<HairSwayDriver>().Sim = sim;
            }
            catch (Exception e)
            {
                LongHairstylesPlugin.Log.LogError($"{Style} could not be given its sway bones, so it will be drawn wrongly: {e}");
            }
        }

        /// <summary>After the game updates what is worn, rigs the sway bones once and shows the fit made for the current body model.</summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class AfterEquipmentUpdate
        {
            /// <summary>
            /// The triple-underscore parameters are Harmony's injected private fields of
            /// VisEquipment. A hash of 0, a hash we did not register, or no hair instance ends the
            /// call.
            /// </summary>
            private static void Postfix(VisEquipment __instance, GameObject ___m_hairItemInstance, int ___m_currentHairItemHash, int ___m_currentModelIndex, Vector3 ___m_hairColor)
            {
                if (___m_currentHairItemHash == 0 || !Hashes.Contains(___m_currentHairItemHash) || !___m_hairItemInstance)
                    return;

                var fit = ___m_hairItemInstance.GetComponent<HairFit>();
                if (!fit || !fit.Renderer || fit.Meshes.Length == 0)
                    return;

                if (!fit._rigged)
                {
                    // The flag is set before Rig runs, so a rig that fails is not retried on every
                    // update.
                    fit._rigged = true;
                    fit.Rig();
                }

                // Model index 0 shows fit 0. Index 1 or above shows fit 1, and a negative index
                // shows fit 0.
                var shape = Mathf.Clamp(___m_currentModelIndex, 0, fit.Meshes.Length - 1);
                // Also compares the renderer's mesh, so a mesh replaced elsewhere is put back even
                // when Shown already matches.
                if (fit.Shown != shape || fit.Renderer.sharedMesh != fit.Meshes[shape])
                {
                    fit.Renderer.sharedMesh = fit.Meshes[shape];
                    fit.Shown = shape;
                    // Clearing Reported makes diagnostics log once more after each change of fit.
                    fit.Reported = false;
                }

                if (Diagnostics && !fit.Reported)
                {
                    fit.Reported = true;
                    var materials = string.Join(", ", fit.Renderer.sharedMaterials.Select(material => material ? $"{material.name} ({material.shader.name})" : "missing"));
                    var driver = fit.GetComponent<HairSwayDriver>();
                    LongHairstylesPlugin.Log.LogInfo(
                        $"[test] {__instance.gameObject.name} wears {fit.Style}: body shape {___m_currentModelIndex}, fit {shape} shown ({fit.Renderer.sharedMesh.name}), " +
                        $"{fit.Renderer.bones.Length} bones for {fit.Renderer.sharedMesh.bindposes.Length} bind poses, " +
                        $"sway {(driver ? $"on with {driver.BoneCount} bones, amount {HairSwaySim.Amount:0.##}, wind {HairSwaySim.WindAmount:0.##}" : "off")}, " +
                        $"materials: {materials}, hair colour ({___m_hairColor.x:0.##}, {___m_hairColor.y:0.##}, {___m_hairColor.z:0.##})");
                }
            }
        }
    }

    /// <summary>Simulates a hair rig on the character's own body, so the style moves when the person does.</summary>
    public class HairSwayDriver : MonoBehaviour
    {
        /// <summary>
        /// Set by HairFit.Rig straight after AddComponent, before Start runs.
        /// </summary>
        public HairSwaySim Sim;

        private Player _wearer;
        private Vector3 _wind;

        public int BoneCount => Sim == null ? 0 : Sim.Bones.Length;

        private void Start()
        {
            // With no Player above this object, shelter is never checked and wind always applies.
            _wearer = GetComponentInParent<Player>();
        }

        private void LateUpdate()
        {
            if (Sim == null)
                return;

            // Wind falls to zero when there is no EnvMan or the wearer is in shelter.
            var target = Vector3.zero;
            if (EnvMan.instance)
            {
                if (!_wearer || !_wearer.InShelter())
                    target = EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity();
            }

            // Moves at most 1.5 units per second toward the target. Going from still air to a wind
            // of length 1 takes about 0.67 seconds.
            _wind = Vector3.MoveTowards(_wind, target, 1.5f * Time.deltaTime);

            // Wind is set before Step so the step uses this frame's value.
            Sim.Wind = _wind;
            Sim.Step(Time.deltaTime);
        }

        private void OnDestroy()
        {
            // Lets the sim dispose of what it created when the hair instance goes away.
            Sim?.Destroy();
        }
    }
}
