/*
 * Declares the hair styles the mod adds. Each HairDef holds an item id, a display name and the
 * prefab to clone. HairFactory.Add reads the id to find the style's two embedded mesh fits and to
 * name the new item. It clones BasePrefab and shows Name in game.
 */
using System;
using UnityEngine;

namespace LongHairstyles
{
    internal sealed class HairDef
    {
        public readonly string Id;
        public readonly string Name;
        /// <summary>
        /// Defaults to "Hair6". HairFactory.Add throws unless this prefab has an "attach_skin"
        /// child holding exactly one skinned mesh and no scripts, so any other base must meet that
        /// too.
        /// </summary>
        public readonly string BasePrefab;

        public HairDef(string id, string name, string basePrefab = "Hair6")
        {
            Id = id;
            Name = name;
            BasePrefab = basePrefab;
        }
    }

    internal static class HairDefs
    {
        /// <summary>
        /// All twenty entries use the default base. Each Id needs embedded resources ending
        /// ".{Id}.0.hair" and ".{Id}.1.hair", or ReadText throws.
        /// </summary>
        public static readonly HairDef[] All = new[]
        {
            new HairDef("HairSkaSleekStraight", "Sleek Straight"),
            new HairDef("HairSkaCenterPartFlowing", "Center Part Flowing"),
            new HairDef("HairSkaSidePartWaves", "Side Part Cascading Waves"),
            new HairDef("HairSkaBohemianWaves", "Loose Bohemian Waves"),
            new HairDef("HairSkaHighPonytail", "Long High Ponytail"),
            new HairDef("HairSkaLowPonytail", "Low Ponytail"),
            new HairDef("HairSkaBubblePonytail", "Bubble Ponytail"),
            new HairDef("HairSkaRibbonTied", "Ribbon-Tied Long Hair"),
            new HairDef("HairSkaSingleBraid", "Single Long Braid"),
            new HairDef("HairSkaTwinBraids", "Long Twin Braids"),
            new HairDef("HairSkaFishtailBraid", "Fishtail Braid"),
            new HairDef("HairSkaRopeBraid", "Rope Braid"),
            new HairDef("HairSkaHalfUpTwist", "Half-Up Twist"),
            new HairDef("HairSkaBraidedCrown", "Half-Up Braided Crown"),
            new HairDef("HairSkaCrownBraidWaves", "Crown Braid & Waves"),
            new HairDef("HairSkaWaterfallBraid", "Waterfall Braid"),
            new HairDef("HairSkaTwistedHalfCrown", "Twisted Half Crown"),
            new HairDef("HairSkaBraidedSideSweep", "Braided Side Sweep"),
            new HairDef("HairSkaMultiBraidAccent", "Multi-Braid Accent"),
            new HairDef("HairSkaOrnamentedBraids", "Ornamented Braids"),
        };
    }
}
