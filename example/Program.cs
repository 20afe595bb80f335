// The host's part: starts the game with the plug-in, has a character wear each style named (all when
// none) on body model 0 and then 1 in the wind, lets the wind drop, and prints what it sees.
using LongHairstyles;
using System;
using System.Linq;
using UnityEngine;

Game.Start(typeof(LongHairstylesPlugin).Assembly);
var visual = UnityEngine.Object.Instantiate(Game.Prefabs[0]).GetComponent<VisEquipment>();
var head = visual.m_bodyModel.bones.Last();

string Run(float wind)
{
    EnvMan.instance.m_windIntensity = wind;
    for (int frame = 0; frame < 100; frame++)
        Time.RunFrame(0.02f);
    var sway = head.GetComponentsInChildren<Transform>().Skip(1);
    return $"in wind {wind}, {sway.Count()} sway bones on the head: " + string.Join(", ", sway.Select(bone => $"{bone.name} at {bone.localPosition}"));
}

foreach (var id in args.Length > 0 ? args : HairDefs.All.Select(def => def.Id).ToArray())
{
    visual.SetHairItem(id);
    for (int model = 0; model < 3; model++)
    {
        visual.SetModel(model % 2);
        var wind = Run(model < 2 ? 1f : 0f);
        var renderer = visual.GetComponentsInChildren<HairFit>().FirstOrDefault()?.Renderer;
        Console.WriteLine(renderer ? $"{id} on body model {model % 2}: shows {renderer.sharedMesh.name}, {renderer.bones.Length} bones for {renderer.sharedMesh.bindposes.Length} bind poses, " +
            $"materials {string.Join("/", renderer.sharedMaterials.Select(material => material.name))}, {wind}" : $"{id}: no such hair item");
    }
}
