/*
 * Registers three items with Jotunn: Cajado and MeiaBomba are cloned from the Club, and Escudo
 * from ShieldWood, each with its own model settings, plus spring settings for MeiaBomba and a
 * choice of when sounds play. Awake binds every setting, applies the Harmony patches in Patches
 * and subscribes to Jotunn's vanilla-prefabs event. When that event fires, AddItems loads the
 * sounds, the mixer group, the meshes and the icons, and builds the items. Hearts and hit or parry
 * sounds go out as routed RPCs to everybody and each receiver plays them locally, so RegisterRpcs
 * must run once ZRoutedRpc.instance exists. Any setting change refits every model through
 * ModelFitter.RefreshAll.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CajadoDeOdin
{
    [BepInPlugin(ModGuid, "Cajado de Odin", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class OdinPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "cajadodeodin";
        /// <summary>
        /// Each peer registers these names in RegisterRpcs and sends by the same names, so they
        /// must match on every peer.
        /// </summary>
        private const string RpcHearts = "CajadoDeOdin_Coracoes";
        private const string RpcHitSound = "CajadoDeOdin_SomGolpe";
        private const string RpcParrySound = "CajadoDeOdin_SomDefesa";

        /// <summary>Indexed by Kind. IsKind tells the mod's items by these shared names.</summary>
        private static readonly string[] Names = { "Cajado de Odin", "Cajado Meia-Bomba", "Escudo de Odin" };
        /// <summary>
        /// Default colours, indexed by (int)Kind like Names, so both arrays need one entry per Kind
        /// value in enum order.
        /// </summary>
        private static readonly string[] Colors = { "#8B5A2B", "#FF5FAF", "#C0C0C0" };

        internal static ManualLogSource Log;
        /// <summary>
        /// Keyed by the Kind's name, which is also its config section, its item prefab's name and
        /// its ModelFitter.settingsKey.
        /// </summary>
        internal static readonly Dictionary<string, ModelSettings> Models = new Dictionary<string, ModelSettings>();
        internal static ConfigEntry<float> Stiffness;
        internal static ConfigEntry<float> Wobble;
        internal static ConfigEntry<float> Droop;
        internal static ConfigEntry<SoundTrigger> PlaySoundOn;

        /// <summary>
        /// Null until AddItems runs; PlayAt does nothing with a null clip.
        /// </summary>
        private static AudioClip _hitClip;
        private static AudioClip _parryClip;
        private static UnityEngine.Audio.AudioMixerGroup _mixer;

        private void Awake()
        {
            Log = Logger;
            // Bound per Kind, e.g. section MeiaBomba with keys Scale, PosX to RotZ, and Color
            // defaulting to #FF5FAF.
            foreach (Kind kind in Enum.GetValues(typeof(Kind)))
                Models[kind.ToString()] = new ModelSettings(Config, kind.ToString(), Colors[(int)kind]);
            Stiffness = Config.Bind("MeiaBomba", "Stiffness", 150f, "Força da mola da ponta");
            Wobble = Config.Bind("MeiaBomba", "Wobble", 5f, "Amortecimento do balanço");
            Droop = Config.Bind("MeiaBomba", "Droop", 0.2f, "Peso da ponta");
            PlaySoundOn = Config.Bind("Som", "PlaySoundOn", SoundTrigger.Golpe, "Golpe: som no ataque; Acerto: som no acerto");
            // Fires for every setting, Color and the sound choice included, not only the fitting
            // ones.
            Config.SettingChanged += (sender, args) => ModelFitter.RefreshAll();
            new Harmony(ModGuid).CreateClassProcessor(typeof(Patches)).Patch();
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        /// <summary>
        /// Unsubscribes first, so the items are added only once.
        /// </summary>
        private static void AddItems()
        {
            // Jotunn raises it on every load of the main scene.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            GameObject club = PrefabManager.Cache.GetPrefab<GameObject>("Club");
            _mixer = Assets.FindMixerGroup(club.GetComponent<ItemDrop>().m_itemData.m_shared);
            _hitClip = Assets.LoadClip("golpe.wav", "CajadoDeOdin_Golpe");
            _parryClip = Assets.LoadClip("defesa.wav", "CajadoDeOdin_Defesa");
            // One staff mesh is shared by Cajado and MeiaBomba; Escudo loads its own.
            Mesh staff = Assets.BuildStaffMesh();
            foreach (Kind kind in Enum.GetValues(typeof(Kind)))
            {
                string name = kind.ToString();
                // The prefab is named after the Kind, and its icon file is that name in lower
                // case, e.g. meiabomba.png.
                CustomItem item = new CustomItem(name, kind == Kind.Escudo ? "ShieldWood" : "Club", new ItemConfig
                {
                    Name = Names[(int)kind],
                    Description = "Um presente de Odin.",
                    Icons = new[] { Assets.LoadIcon(name.ToLowerInvariant() + ".png") },
                    CraftingStation = "piece_workbench",
                    Requirements = new[] { new RequirementConfig("Wood", 10), new RequirementConfig("Resin", 4) },
                });
                MeshFilter model = item.ItemPrefab.GetComponentInChildren<MeshFilter>(true);
                model.sharedMesh = kind == Kind.Escudo ? Assets.LoadMesh("escudo.mesh", "CajadoDeOdin_Escudo") : staff;
                MeshRenderer renderer = model.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = Assets.CopyMaterial(renderer.sharedMaterial, "CajadoDeOdin_" + name);
                // Color is read here, once per item.
                Assets.Tint(renderer.sharedMaterial, Assets.ParseColor(Models[name].Color.Value));
                model.gameObject.AddComponent<ModelFitter>().settingsKey = name;
                if (kind == Kind.MeiaBomba) model.gameObject.AddComponent<FloppyBender>();
                ItemManager.Instance.AddItem(item);
            }
        }

        /// <summary>
        /// The handlers ignore the sender and use only the world point.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<Vector3>(RpcHearts, (sender, point) => ShowHearts(point));
            ZRoutedRpc.instance.Register<Vector3>(RpcHitSound, (sender, point) => PlayAt(_hitClip, point));
            ZRoutedRpc.instance.Register<Vector3>(RpcParrySound, (sender, point) => PlayAt(_parryClip, point));
        }

        /// <summary>
        /// Each receiver runs the handler that RegisterRpcs set for this name.
        /// </summary>
        internal static void BroadcastHearts(Vector3 point) => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcHearts, point);
        internal static void BroadcastHitSound(Vector3 point) => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcHitSound, point);
        internal static void BroadcastParrySound(Vector3 point) => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcParrySound, point);

        private static void ShowHearts(Vector3 point)
        {
            // Found by name among loaded objects on each call; if none is found, nothing shows.
            GameObject hearts = PrefabManager.Cache.GetPrefab<GameObject>("vfx_boar_love");
            if (hearts) UnityEngine.Object.Instantiate(hearts, point, Quaternion.identity);
        }

        private static void PlayAt(AudioClip clip, Vector3 point)
        {
            if (clip == null) return;
            GameObject sound = new GameObject("CajadoDeOdin_Som");
            sound.transform.position = point;
            AudioSource source = sound.AddComponent<AudioSource>();
            source.clip = clip;
            source.outputAudioMixerGroup = _mixer;
            source.Play();
            // Removed after the clip's length, e.g. 22050 samples at 44100 Hz gives 0.5 s.
            UnityEngine.Object.Destroy(sound, clip.length);
        }

        /// <summary>
        /// Fields of Attack, read by reflection and looked up again on every call.
        /// </summary>
        internal static Humanoid AttackCharacter(Attack attack) => (Humanoid)AccessTools.Field(typeof(Attack), "m_character").GetValue(attack);
        internal static ItemDrop.ItemData AttackWeapon(Attack attack) => (ItemDrop.ItemData)AccessTools.Field(typeof(Attack), "m_weapon").GetValue(attack);

        /// <summary>
        /// Invoked by reflection, looked up again on every call.
        /// </summary>
        internal static ItemDrop.ItemData CurrentBlocker(Humanoid humanoid) =>
            (ItemDrop.ItemData)AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker").Invoke(humanoid, null);

        /// <summary>
        /// Null gives false; any item sharing the display name counts as that kind.
        /// </summary>
        internal static bool IsKind(ItemDrop.ItemData item, Kind kind) => item != null && item.m_shared.m_name == Names[(int)kind];
        internal static bool IsStaff(ItemDrop.ItemData item) => IsKind(item, Kind.Cajado) || IsKind(item, Kind.MeiaBomba);
    }

    /// <summary>What ModelFitter reads, and the colour.</summary>
    internal class ModelSettings
    {
        internal readonly ConfigEntry<float> Scale, PosX, PosY, PosZ, RotX, RotY, RotZ;
        internal readonly ConfigEntry<string> Color;

        internal ModelSettings(ConfigFile config, string section, string color)
        {
            // All seven floats share one description; defaults are scale 1 and zero offsets and
            // angles.
            ConfigEntry<float> Bind(string key, float value) => config.Bind(section, key, value, "Escala (0 ou menos conta como 1), posição e rotação em graus na mão");
            Scale = Bind("Scale", 1f);
            PosX = Bind("PosX", 0f);
            PosY = Bind("PosY", 0f);
            PosZ = Bind("PosZ", 0f);
            RotX = Bind("RotX", 0f);
            RotY = Bind("RotY", 0f);
            RotZ = Bind("RotZ", 0f);
            Color = config.Bind(section, "Color", color, "Cor em hex, lida ao iniciar");
        }
    }
}
