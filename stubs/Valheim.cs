// Stand-in for Valheim's own classes (the game, which is not rebuilt): the members the mod calls,
// and the game's content that it looks up by name, built in its plainest form when the ZNetScene
// loads. Drawing (UpdateColors, UpdateVisuals) is the renderer's and does nothing here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// ZNetScene.Awake sets the static instance and fills m_prefabs from Content before it signals
/// Jotunn, so GetPrefab lookups by exact name work from that call on; an unknown name gives null.
/// The Player prefab gets its VisEquipment before its Player component, and Humanoid.Awake looks
/// that VisEquipment up on the same object, while Player.Awake also makes the player
/// Player.m_localPlayer. GetHair and GetBeard read the style back as prefix plus index, for example
/// Hair3, or an empty string when the index is 0.
/// </summary>
public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public string m_category = "";
    public string m_craftingStation = "";
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public string m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class ArmorStand : MonoBehaviour
{
    public EffectList m_effects = new EffectList();
    public EffectList m_destroyEffects = new EffectList();
}

public class VisEquipment : MonoBehaviour
{
    public GameObject[] m_models = new GameObject[0];
    public int m_currentModelIndex;
    public string m_hairPrefabPrefix = "";
    public int m_hairPrefabCount;
    public string m_beardPrefabPrefix = "";
    public int m_beardPrefabCount;
    public Vector3 m_skinColor = new Vector3(1f, 1f, 1f);
    public Vector3 m_hairColor = new Vector3(1f, 1f, 1f);
    public int m_hairItem;
    public int m_beardItem;
    public GameObject m_shoulderItemInstance;
    public List<CapsuleCollider> m_clothColliders = new List<CapsuleCollider>();
    public bool m_isArmorStand;

    public void SetSkinColor(Vector3 color) => m_skinColor = color;

    public void SetHairColor(Vector3 color) => m_hairColor = color;

    // A style shows only where the wiring names a prefab for it.
    public void SetHairItem(int item)
    {
        if (!string.IsNullOrEmpty(m_hairPrefabPrefix) && item <= m_hairPrefabCount) m_hairItem = item;
    }

    public void SetBeardItem(int item)
    {
        if (!string.IsNullOrEmpty(m_beardPrefabPrefix) && item <= m_beardPrefabCount) m_beardItem = item;
    }

    public void UpdateColors()
    {
    }

    public void UpdateVisuals()
    {
    }

    // Hangs a cape: its cloth is set up with this VisEquipment's colliders.
    public void SetShoulderItem(string name)
    {
        m_shoulderItemInstance = new GameObject(name);
        m_shoulderItemInstance.transform.parent = transform;
        m_shoulderItemInstance.AddComponent<Cloth>();
        SetupCloth(m_shoulderItemInstance);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCloth(GameObject item)
    {
        foreach (Cloth cloth in item.GetComponentsInChildren<Cloth>(true)) cloth.capsuleColliders = m_clothColliders.ToArray();
    }
}

public class Humanoid : MonoBehaviour
{
    public VisEquipment m_visEquipment;

    protected virtual void Awake() => m_visEquipment = GetComponent<VisEquipment>();

    public string GetHair() => m_visEquipment.m_hairItem > 0 ? m_visEquipment.m_hairPrefabPrefix + m_visEquipment.m_hairItem : "";

    public string GetBeard() => m_visEquipment.m_beardItem > 0 ? m_visEquipment.m_beardPrefabPrefix + m_visEquipment.m_beardItem : "";
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private string m_playerName = "Stranger";

    // A player entering the world is the local one.
    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName() => m_playerName;
}

public class Localization
{
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    // The game has one before any mod loads.
    public static Localization instance { get; set; } = new Localization();

    public static event Action OnLanguageChange;

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string word) => m_translations[key] = word;

    // Each $token becomes its word; an unknown one comes back bare.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Groups[1].Value);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Content());
        PrefabManager.Instance.VanillaPrefabsLoaded(); // where Jotunn hooks the game
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    // The prefabs and the texture the mod looks up, in their plainest form.
    private static List<GameObject> Content()
    {
        _ = new Texture2D(256, 256) { name = "Planks5c_low" };
        Shader shader = new Shader("Custom/Player", ("_MainTex", ShaderPropertyType.Texture), ("_SkinColor", ShaderPropertyType.Color), ("_HairColor", ShaderPropertyType.Color));
        Material body = new Material(shader) { name = "PlayerBody", mainTexture = new Texture2D(1024, 1024) { name = "body_d" } };
        body.SetColor(Shader.PropertyToID("_SkinColor"), new Color(1f, 1f, 1f, 1f));

        GameObject player = Prefab("Player");
        VisEquipment look = player.AddComponent<VisEquipment>();
        look.m_hairPrefabPrefix = "Hair";
        look.m_hairPrefabCount = 30;
        look.m_beardPrefabPrefix = "Beard";
        look.m_beardPrefabCount = 30;
        look.m_clothColliders.Add(player.AddComponent<CapsuleCollider>());
        look.m_clothColliders.Add(player.AddComponent<CapsuleCollider>());
        player.AddComponent<Player>();
        Child(Child(player, "Visual"), "body").AddComponent<Renderer>().sharedMaterial = body;

        GameObject place = Prefab("vfx_Place_wood"), hammer = Prefab("sfx_build_hammer_wood"), dust = Prefab("vfx_SawDust");
        GameObject vanilla = Prefab("ArmorStand");
        vanilla.AddComponent<Piece>().m_icon = new Sprite(new Texture2D(64, 64)) { name = "ArmorStand" };
        ArmorStand stand = vanilla.AddComponent<ArmorStand>();
        stand.m_effects = Effects(place, hammer);
        stand.m_destroyEffects = Effects(dust);

        GameObject table = Prefab("_HammerPieceTable");
        table.AddComponent<PieceTable>();
        return new List<GameObject> { player, place, hammer, dust, vanilla, Pose("ArmorStand_Male", place, dust), Pose("ArmorStand_Female", place, dust), table };
    }

    // A vanilla pose: its place effects name a prefab that is missing.
    private static GameObject Pose(string name, GameObject place, GameObject dust)
    {
        GameObject pose = Prefab(name);
        pose.AddComponent<Piece>();
        ArmorStand stand = pose.AddComponent<ArmorStand>();
        stand.m_effects = Effects(place, null);
        stand.m_destroyEffects = Effects(dust);
        GameObject playerPose = Child(pose, "Player Pose");
        VisEquipment look = playerPose.AddComponent<VisEquipment>();
        look.m_isArmorStand = true;
        look.m_clothColliders.Add(playerPose.AddComponent<CapsuleCollider>());
        Child(Child(playerPose, "Visual"), "body").AddComponent<Renderer>().sharedMaterial = new Material(new Shader("Standard")) { name = "ArmorStand" };
        return pose;
    }

    private static GameObject Prefab(string name) => new GameObject(name, false);

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name, false);
        child.transform.parent = parent.transform;
        return child;
    }

    private static EffectList Effects(params GameObject[] prefabs) =>
        new EffectList { m_effectPrefabs = prefabs.Select(prefab => new EffectList.EffectData { m_prefab = prefab }).ToArray() };
}
