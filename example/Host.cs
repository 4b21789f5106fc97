// The host's part, with the stand-ins: sets up what the game would hold, loads CajadoDeOdin.dll as BepInEx
// does, then does one action a line from standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

public static class Host
{
    /// <summary>
    /// Local acts unless a command's last word is "other"; hit lands on whichever player is not
    /// acting.
    /// </summary>
    public static Player Local, Other;
    /// <summary>
    /// The held copy of the equipped model, under Local; move reads it, so equip must come first.
    /// </summary>
    public static GameObject Held;
    private static ConfigFile _config;

    public static void Main()
    {
        Setup();
        for (string line; (line = Console.ReadLine()) != null;) Do(line);
    }

    /// <summary>
    /// The mod's items are built only when start raises the vanilla-prefabs event, so the Club and
    /// ShieldWood prefabs made here already exist by then.
    /// </summary>
    public static void Setup()
    {
        // The Club's hit effect carries an AudioSource on a mixer group named SFX; AddItems reads
        // the mixer off the Club's shared data.
        GameObject sound = new GameObject("sfx_club_hit");
        sound.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
        ItemDrop.ItemData.SharedData club = Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        club.m_skillType = Skills.SkillType.Clubs;
        club.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sound } };
        Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield);
        new GameObject("vfx_boar_love").AddComponent<Shown>();
        // Each plugin class becomes a component on a new active object, so its Awake binds the
        // settings here; with several plugin classes, _config keeps the last one.
        foreach (Type type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CajadoDeOdin.dll")).GetTypes())
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin)))
                _config = ((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type)).Config;
        Local = Player.m_localPlayer = new GameObject("Jogador").AddComponent<Player>();
        Other = new GameObject("Outro").AddComponent<Player>();
    }

    /// <summary>
    /// A base prefab: an ItemDrop and a child named attach with a one-vertex mesh and an untextured
    /// coloured material, which AddItems replaces on its clone.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject item = new GameObject(name);
        ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = type;
        GameObject model = new GameObject("attach");
        model.transform.SetParent(item.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(0f, 0.5f, 0f) } };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { color = new Color(0.5f, 0.4f, 0.3f, 1f) };
        return shared;
    }

    private class Shown : MonoBehaviour
    {
        private void Awake()
        {
            // Only clones print; the original wakes under its plain name.
            if (gameObject.name.EndsWith("(Clone)")) Console.WriteLine("efeito " + gameObject.name + " em " + transform.position);
        }
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank lines and lines starting with # are skipped; any other line is echoed after "&gt; "
    /// before it runs.
    /// </summary>
    public static void Do(string line)
    {
        string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        Console.WriteLine("> " + line);
        // The second player holds the same weapon as the local player.
        Player player = a[a.Length - 1] == "other" ? Other : Local;
        if (player == Other) Other.EquipItem(Local.GetCurrentWeapon());
        switch (a[0])
        {
            case "set":
                // set Section Key Value, e.g. set Cajado Scale 2: the text is parsed to the
                // entry's type, and the change makes the mod call ModelFitter.RefreshAll.
                _config[a[1], a[2]].SetSerializedValue(a[3]);
                break;
            case "start":
                // Runs AddItems; the print below then needs each mod material's main texture to be
                // a Texture2D.
                PrefabManager.RaiseVanillaPrefabsAvailable();
                new ZRoutedRpc(false);
                new GameObject("_GameMain").AddComponent<Game>();
                foreach (string name in new[] { "Cajado", "MeiaBomba", "Escudo" })
                {
                    GameObject prefab = ItemManager.Instance.GetItem(name).ItemPrefab;
                    Texture2D icon = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture;
                    MeshFilter model = prefab.GetComponentInChildren<MeshFilter>(true);
                    Texture2D tint = (Texture2D)model.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                    Console.WriteLine($"{name}: ícone {icon.width}x{icon.height}, {model.sharedMesh.vertices.Length} vértices, cor {tint.GetPixel(0, 0)}");
                }
                break;
            case "equip":
                GameObject item = PrefabManager.Cache.GetPrefab<GameObject>(a[1]);
                Local.UnequipAllItems();
                Local.EquipItem(item.GetComponent<ItemDrop>().m_itemData);
                if (Held) UnityEngine.Object.Destroy(Held);
                // Woken under Local, so the model's ModelFitter and, on MeiaBomba, FloppyBender
                // run on the held copy.
                Held = UnityEngine.Object.Instantiate(item.GetComponentInChildren<MeshFilter>(true).gameObject, Local.transform);
                break;
            case "swing":
                player.StartAttack(null, false);
                break;
            case "hit":
                // hit X Y Z: the skill comes from the actor's current weapon.
                HitData hit = new HitData { m_point = new Vector3(F(a[1]), F(a[2]), F(a[3])), m_skill = player.GetCurrentWeapon().m_shared.m_skillType };
                hit.SetAttacker(player);
                (player == Local ? Other : Local).Damage(hit);
                break;
            case "block":
                Local.m_blockTimer = F(a[1]);
                Local.Damage(new HitData());
                Local.m_blockTimer = -1f;
                break;
            case "move":
                // move DX N: N frames of 0.02 s, each moving Local by DX along x and then running
                // LateUpdate; move 0.1 50 goes 5 units in 1 s, then prints the held model's
                // transform and its last vertex.
                for (int i = 0; i < int.Parse(a[2]); i++)
                {
                    Local.transform.position += new Vector3(F(a[1]), 0f, 0f);
                    Time.Step(0.02f);
                }
                Vector3[] vertices = Held.GetComponent<MeshFilter>().sharedMesh.vertices;
                Transform t = Held.transform;
                Console.WriteLine($"modelo: escala {t.localScale}, posição {t.localPosition}, rotação {t.localRotation}, ponta {vertices[vertices.Length - 1]}");
                break;
        }
    }
}
