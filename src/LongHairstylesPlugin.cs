/*
 * Reads the plug-in's settings into static switches of the hair classes and applies the assembly's
 * Harmony patches. Once the game's prefabs are available, it adds every defined style against the
 * Player prefab's VisEquipment, logging and skipping any style that throws so the others still
 * load.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;

namespace LongHairstyles;

[BepInPlugin(Guid, "LongHairstyles", "1.0.0")]
public class LongHairstylesPlugin : BaseUnityPlugin
{
    public const string Guid = "LongHairstyles";

    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        // Each Value is read once here, so a config change after load does not reach these
        // statics.
        HairFit.Diagnostics = Config.Bind("General", "Diagnostics", false, "Logs [test] lines.").Value;
        HairSwaySim.Amount = Config.Bind("Sway", "SwayAmount", 1f, "How far the hair swings; 0 keeps it still.").Value;
        HairSwaySim.WindAmount = Config.Bind("Sway", "WindAmount", 1f, "How hard the wind pushes the hair.").Value;
        new Harmony(Guid).PatchAll();
        PrefabManager.OnVanillaPrefabsAvailable += AddStyles;
    }

    private void AddStyles()
    {
        var player = PrefabManager.Instance.GetPrefab("Player").GetComponent<VisEquipment>();
        foreach (var def in HairDefs.All)
        {
            try
            {
                HairFactory.Add(def, player, HairFit.Diagnostics);
            }
            catch (Exception e)
            {
                Log.LogError($"{def.Id} was not added: {e.Message}");
            }
        }
    }
}
