// The host's part: a character wears the styles named, on body model 0 then 1 in wind, then in calm.
using LongHairstyles;
using System;
using System.Linq;
using UnityEngine;

// Game.Start builds the stub game's prefabs, creates each [BepInPlugin] type in the assembly and
// raises OnVanillaPrefabsAvailable, which is when the plug-in adds its styles.
Game.Start(typeof(HairFit).Assembly);
var visual = UnityEngine.Object.Instantiate(Game.Prefabs[0]).GetComponent<VisEquipment>();
foreach (var id in args.Length > 0 ? args : HairDefs.All.Select(def => def.Id).ToArray())
{
    visual.SetHairItem(id);
    foreach (var (model, wind) in new[] { (0, 1f), (1, 1f), (0, 0f) })
    {
        visual.SetModel(model);
        EnvMan.instance.m_windIntensity = wind;
        // 100 frames of 0.02 s give two simulated seconds of LateUpdate calls, enough to attach
        // the hair and let the sway settle.
        for (int frame = 0; frame < 100; frame++)
            Time.RunFrame(0.02f);
        var hair = visual.GetComponentsInChildren<HairFit>().FirstOrDefault()?.Renderer;
        // !hair uses the engine's bool test, so a missing HairFit gives the "no such" line;
        // Skip(3) passes over the stub body's three bones.
        Console.WriteLine(!hair ? $"{id}: no such hair item" : $"{id}, body model {model}, wind {wind}: {hair.sharedMesh.name}, " +
            $"{string.Join("/", hair.sharedMaterials.Select(material => material.name))}, {hair.bones.Length} bones, {hair.sharedMesh.bindposes.Length} bind poses, " +
            string.Join(", ", hair.bones.Skip(3).Select(bone => $"sway bone {bone.name} {bone.localPosition.x:0.00} downwind")));
    }
}
