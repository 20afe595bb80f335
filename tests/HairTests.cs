/*
 * Loads the plug-in into the stub game once, in the static constructor, and checks it mostly by
 * counting lines in the captured console log. The log, the game and HairSwaySim's static amounts
 * are shared by all tests, so each test wears its own style and the sway test restores Amount to
 * the configured 2.
 */
using LongHairstyles;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class HairTests
{
    private static readonly StringWriter Log = new StringWriter();

    // With Diagnostics on, sway scaled and the first style on a base with no attach_skin.
    static HairTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // The stub matches these by key alone; Diagnostics turns on the [test] lines counted
        // below.
        File.WriteAllText("BepInEx/config/LongHairstyles.cfg", "Diagnostics = true\nSwayAmount = 2\nWindAmount = 0.25");
        // HelmetRootCrown has no attach_skin child, so this style's load fails; the load test
        // expects that failure under HairSkaSleekStraight.
        HairDefs.All[0] = new HairDef(HairDefs.All[0].Id, "", "HelmetRootCrown");
        // Set before Game.Start, since the stub logger writes to the console during the load.
        Console.SetOut(Log);
        Game.Start(typeof(HairFit).Assembly);
    }

    private static int Count(string pattern) => Regex.Matches(Log.ToString(), pattern).Count;

    private static VisEquipment Wear(string style, float wind = 0f, int frames = 1)
    {
        var visual = UnityEngine.Object.Instantiate(Game.Prefabs[0]).GetComponent<VisEquipment>();
        visual.SetHairItem(style);
        Frames(wind, frames);
        return visual;
    }

    private static void Frames(float wind, int count)
    {
        EnvMan.instance.m_windIntensity = wind;
        for (int i = 0; i < count; i++)
            Time.RunFrame(0.02f);
    }

    [Fact]
    public void LoadAddsEveryStyleAndLogsOneThatFails()
    {
        Assert.Equal(19, Count(@"\] Added HairSka"));
        Assert.Equal(19, Count(@"\[test\] HairSka"));
        Assert.Equal(1, Count("HairSkaSleekStraight was not added: .* no 'attach_skin'"));
    }

    [Theory]
    [InlineData("HairSkaNone", "Hair6", "not embedded")]
    [InlineData("HairSkaRopeBraid", "None", "Could not clone")]
    [InlineData("HairSkaRopeBraid", "Player", "no 'attach_skin'")]
    [InlineData("HairSkaRopeBraid", "Hair6", "Jotunn refused")]
    public void AddThrowsOnEachCheck(string id, string basePrefab, string message)
    {
        // "None" names no prefab and Player has no attach_skin; Hair6 passes both, so the last
        // case fails only at the stub AddItem, which refuses a name ObjectDB already holds.
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => HairFactory.Add(new HairDef(id, id, basePrefab), Game.Prefabs[0].GetComponent<VisEquipment>(), false)).Message);
    }

    [Fact]
    public void AtRestAVertexOnAChainLandsWhereTheFilePutsIt()
    {
        var root = UnityEngine.Object.Instantiate(Game.Prefabs[0]).transform;
        root.position = new Vector3(5f, 0f, 3f);
        var body = root.GetComponent<VisEquipment>().m_bodyModel;
        var data = HairMesh.Parse("T", "bone A Head 0 .2 -.1\nbone B A 0 -.3 0\nv 0 1 -.1 B");
        var mesh = HairMesh.Build(data, root, body.bones, new Matrix4x4[3]);
        // Root at (5, 0, 3) puts the stub Head at (5, 1.6, 3), so B rests at (5, 1.5, 2.9) and its
        // bind pose adds (0, -1.5, 0.1): a sway bone at rest maps the vertex as the root does. B's
        // index is 3 body bones + 1 = 4.
        var skinned = new HairSwaySim(data.Rig, body.bones).Bones[1].localToWorldMatrix * mesh.bindposes[4];
        Assert.Equal(4, mesh.boneWeights[0].boneIndex0);
        Assert.Equal(new[] { 0, 1 }, data.Rig.Chains.Single());
        Assert.Equal(0f, (skinned.MultiplyPoint3x4(data.Positions[0]) - root.localToWorldMatrix.MultiplyPoint3x4(data.Positions[0])).magnitude, 4);
    }

    [Theory]
    [InlineData("v 0 1 Head", 1)]
    [InlineData("v 0 1 2 Head\nv 0 x 2 Head", 2)]
    [InlineData("v 0 1 2 Head\nf 0 0 1", 2)]
    [InlineData("v 0 1 2 S\nbone S Head 0 0 0", 2)]
    public void ParseNamesTheStyleAndLineOfABadRecord(string text, int line)
    {
        Assert.StartsWith($"T, line {line}:", Assert.Throws<FormatException>(() => HairMesh.Parse("T", text)).Message);
    }

    [Fact]
    public void WornStyleShowsTheFitForTheBodyModelOncePerChange()
    {
        var visual = Wear("HairSkaRibbonTied");
        foreach (var model in new[] { 1, 7 })
        {
            visual.SetModel(model);
            Frames(0f, 2);
        }
        // Two frames per model yet one line each: a fit is logged only on a change, and model 7
        // adds no third line.
        Assert.Equal(1, Count("wears HairSkaRibbonTied: body shape 0, fit 0 shown"));
        Assert.Equal(1, Count("wears HairSkaRibbonTied: body shape 1, fit 1 shown .*, 4 bones for 4 bind poses, .*materials: hair .*, SkaHairAccessory .*, SkaHairRibbon"));
        Assert.Equal(2, Count("wears HairSkaRibbonTied"));
    }

    [Fact]
    public void SwayBonesFollowTheWindAndTheHeadButNotInShelterOrAtAmountZero()
    {
        var visual = Wear("HairSkaLowPonytail", 1f, 100);
        var sway = visual.GetComponentsInChildren<HairFit>()[0].Renderer.bones[3];
        Assert.InRange(sway.localPosition.x, 0.07f, 0.13f);
        Frames(0f, 200);
        Assert.Equal(0f, sway.localPosition.x, 3);
        visual.transform.position = new Vector3(1f, 0f, 0f);
        Frames(0f, 1);
        // One frame after the body jumps a unit in x, the sway bone has lagged behind, so its
        // local x is below -0.9.
        Assert.True(sway.localPosition.x < -0.9f);
        visual.GetComponent<Player>().m_sheltered = true;
        Frames(1f, 300);
        Assert.Equal(0f, sway.localPosition.x, 3);
        visual.GetComponent<Player>().m_sheltered = false;
        HairSwaySim.Amount = 0f;
        Frames(1f, 50);
        HairSwaySim.Amount = 2f;
        Assert.Equal(0f, sway.localPosition.x, 3);
        visual.SetHairItem("");
        Frames(0f, 1);
        // An empty item hashes to 0 in the stub VisEquipment, which destroys the hair instance and
        // its sway bones.
        Assert.False(sway);
    }
}
