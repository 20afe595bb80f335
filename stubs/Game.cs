// Stand-in for the game: the members called of its classes, and Game.Start, which makes the game's own
// prefabs, then does the mod loader's part and Jotunn's.
using BepInEx;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Game
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>();

    public static void Start(params Assembly[] plugins)
    {
        new GameObject("_GameMain").AddComponent<EnvMan>();
        ObjectDB.instance = new ObjectDB();
        var player = new GameObject("Player");
        player.AddComponent<Player>();
        var hips = Child("Hips", player, 1f).transform;
        var spine = Child("Spine", hips.gameObject, 0.3f).transform;
        var body = Child("body", player, 0f).AddComponent<SkinnedMeshRenderer>();
        body.bones = new[] { hips, spine, Child("Head", spine.gameObject, 0.3f).transform };
        body.rootBone = hips;
        var visual = player.AddComponent<VisEquipment>();
        visual.m_bodyModel = body;
        body.sharedMesh = new Mesh();
        visual.m_models = new[] { body.sharedMesh, body.sharedMesh }.Select(mesh => new VisEquipment.PlayerModel { m_mesh = mesh }).ToArray();
        Prefabs.AddRange(new[] { player, new GameObject("Hair6"), new GameObject("HelmetRootCrown") });
        Child("attach_skin", Prefabs[1], 0f).AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { new Material(new Shader("Custom/Creature")) { name = "hair" } };
        Child("attach", Prefabs[2], 0f).AddComponent<Renderer>().sharedMaterials = new[] { new Material(new Shader("Standard")) { name = "crown" } };
        foreach (var item in Prefabs.Skip(1))
        {
            item.AddComponent<ItemDrop>();
            ObjectDB.instance.m_items.Add(item);
        }

        foreach (var type in plugins.SelectMany(plugin => plugin.GetTypes()).Where(type => type.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject(type.Name).AddComponent(type);
        PrefabManager.OnVanillaPrefabsAvailable?.Invoke();
    }

    private static GameObject Child(string name, GameObject parent, float height)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.transform.localPosition = new Vector3(0f, height, 0f);
        return child;
    }
}

public static class StringExtensions
{
    /// <summary>
    /// This hash is not the game's, so the same name hashes differently here than in the game.
    /// </summary>
    public static int GetStableHashCode(this string text) => text.Aggregate(17, (hash, character) => hash * 31 + character);
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData { public SharedData m_shared = new SharedData(); }

    public class SharedData { public string m_name; public int m_toolTier; public List<HelmetHairSettings> m_helmetHairSettings; }

    public class HelmetHairSettings { public string m_setting; public GameObject m_hairPrefab; }
}

public class Player : MonoBehaviour
{
    public bool m_sheltered;

    public bool InShelter() => m_sheltered;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    public float m_windIntensity;

    private void Awake() => instance = this;

    /// <summary>
    /// Wind direction and strength are fixed fields the caller sets; the game's EnvMan changes them
    /// with the weather.
    /// </summary>
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models;
    private string m_hairItem = "";
    private int m_modelIndex, m_currentModelIndex, m_currentHairItemHash;
    private GameObject m_hairItemInstance;
    private Vector3 m_hairColor;

    public class PlayerModel { public Mesh m_mesh; }

    public void SetHairItem(string name) => m_hairItem = name;
    public void SetModel(int index) => m_modelIndex = index;

    private void LateUpdate() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        // Only the hair item is handled, and the model index is just copied; the game also swaps
        // m_bodyModel's mesh to the chosen model and updates its other equipment.
        m_currentModelIndex = m_modelIndex;
        var hash = m_hairItem.Length == 0 ? 0 : m_hairItem.GetStableHashCode();
        if (hash == m_currentHairItemHash)
            return;
        if (m_hairItemInstance)
            Destroy(m_hairItemInstance);
        m_currentHairItemHash = hash;
        var item = ObjectDB.instance.GetItemPrefab(hash);
        if (!item)
            return;
        m_hairItemInstance = Instantiate(item.transform.Find("attach_skin").gameObject);
        m_hairItemInstance.transform.parent = transform;
        foreach (var skin in m_hairItemInstance.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            skin.bones = m_bodyModel.bones;
            skin.rootBone = m_bodyModel.rootBone;
        }
    }
}
