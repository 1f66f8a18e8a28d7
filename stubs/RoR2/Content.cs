// Stand-in for the game's content loading (RoR2.ContentManagement), its catalogs, definitions and language table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs { public float progress; public void ReportProgress(float progress) => this.progress = progress; }
    public class GetContentPackAsyncArgs { public float progress; public ContentPack output; public void ReportProgress(float progress) => this.progress = progress; }
    public class FinalizeAsyncArgs { public float progress; public void ReportProgress(float progress) => this.progress = progress; }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> items = new List<T>();
        public int Count => items.Count;
        public T this[int index] => items[index];
        public void Add(T[] newItems) => items.AddRange(newItems);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        private string _identifier;
        public string identifier => _identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest._identifier = src._identifier;
            Fill(src.bodyPrefabs, dest.bodyPrefabs); Fill(src.masterPrefabs, dest.masterPrefabs);
            Fill(src.buffDefs, dest.buffDefs); Fill(src.equipmentDefs, dest.equipmentDefs);
            Fill(src.survivorDefs, dest.survivorDefs); Fill(src.effectDefs, dest.effectDefs);
            Fill(src.skillDefs, dest.skillDefs); Fill(src.skillFamilies, dest.skillFamilies);
            Fill(src.entityStateTypes, dest.entityStateTypes);
        }

        static void Fill<T>(NamedAssetCollection<T> from, NamedAssetCollection<T> to) { to.items.Clear(); to.items.AddRange(from.items); }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static ContentPack[] allLoadedContentPacks { get; private set; } = Array.Empty<ContentPack>();

        // Collects the providers, runs their three steps to the end, then indexes the catalogs.
        internal static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            // Each provider routine is run to its end right here in one call, nested enumerators
            // included, and the progress values are never read. The game runs these loading steps
            // as coroutines over several frames while reporting progress.
            foreach (var provider in providers) Finish(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new ContentPack[providers.Count];
            for (int i = 0; i < packs.Length; i++)
                Finish(providers[i].GenerateContentPackAsync(new GetContentPackAsyncArgs { output = packs[i] = new ContentPack() }));
            foreach (var provider in providers) Finish(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            allLoadedContentPacks = packs;
            BuffCatalog.buffDefs = Index(packs.SelectMany(p => p.buffDefs), (d, i) => d.buffIndex = (BuffIndex)i);
            EquipmentCatalog.equipmentDefs = Index(packs.SelectMany(p => p.equipmentDefs), (d, i) => d.equipmentIndex = (EquipmentIndex)i);
            BodyCatalog.bodyPrefabs = Index(packs.SelectMany(p => p.bodyPrefabs), (b, i) => b.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i);
            SurvivorCatalog.survivorDefs = Index(packs.SelectMany(p => p.survivorDefs), (d, i) => d.survivorIndex = (SurvivorIndex)i);
            EffectCatalog.effectDefs = Index(packs.SelectMany(p => p.effectDefs), (d, i) => d.index = (EffectIndex)i);
            EntityStateCatalog.stateTypes = Index(packs.SelectMany(p => p.entityStateTypes), (t, i) => { });
        }

        internal static void Clear()
        {
            collectContentPackProviders = null;
            allLoadedContentPacks = Array.Empty<ContentPack>();
        }

        static void Finish(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
                if (routine.Current is IEnumerator inner) Finish(inner);
        }

        static T[] Index<T>(IEnumerable<T> items, Action<T, int> assign)
        {
            var array = items.ToArray();
            for (int i = 0; i < array.Length; i++) assign(array[i], i);
            return array;
        }
    }
}

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }

    public class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class EquipmentDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public Sprite pickupIconSprite;
        public float cooldown;
        public bool canDrop, enigmaCompatible, canBeRandomlyTriggered, appearsInSinglePlayer, appearsInMultiPlayer;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;

        // Grants the picked-up equipment into the best slot of the body's inventory.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void AttemptGrant(ref PickupDef.GrantContext context)
        {
            // Any equipment already in the chosen slot is overwritten and the pickup is always
            // destroyed here. In the game, grabbing equipment while holding one swaps them: the
            // old equipment is left in the pickup rather than lost.
            var inventory = context.body.inventory;
            var query = Inventory.EquipmentLocationQueryArgs.defaultPickup;
            var location = inventory.FindBestEquipmentLocationOrCurrent(ref query);
            var state = new EquipmentState { equipmentIndex = context.controller ? context.controller.equipmentIndex : EquipmentIndex.None };
            inventory.SetEquipment(ref state, ref location);
            context.shouldDestroy = true;
            context.shouldNotify = true;
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public string prefabName;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectDef(GameObject prefab) { this.prefab = prefab; prefabName = prefab ? prefab.name : null; }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs { get; internal set; } = Array.Empty<BuffDef>();
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => (uint)buffIndex < (uint)buffDefs.Length ? buffDefs[(int)buffIndex] : null;
    }

    public static class EquipmentCatalog
    {
        public static EquipmentDef[] equipmentDefs { get; internal set; } = Array.Empty<EquipmentDef>();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => (uint)equipmentIndex < (uint)equipmentDefs.Length ? equipmentDefs[(int)equipmentIndex] : null;
    }

    public static class BodyCatalog
    {
        public static GameObject[] bodyPrefabs { get; internal set; } = Array.Empty<GameObject>();
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] survivorDefs { get; internal set; } = Array.Empty<SurvivorDef>();
        public static SurvivorDef FindSurvivorDef(string survivorName) => survivorDefs.FirstOrDefault(s => s.name == survivorName);
    }

    public static class EffectCatalog
    {
        public static EffectDef[] effectDefs { get; internal set; } = Array.Empty<EffectDef>();
    }

    public static class EntityStateCatalog
    {
        public static Type[] stateTypes { get; internal set; } = Array.Empty<Type>();
        internal static EntityStates.EntityState InstantiateState(EntityStates.SerializableEntityStateType type)
            => type.stateType != null ? (EntityStates.EntityState)Activator.CreateInstance(type.stateType) : new EntityStates.Idle();
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList;
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => GameAssets.Load(path) as T;
    }

    // The language table: a token resolves in the current language, then in English, else stays the token.
    public static class Language
    {
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        public static string currentLanguageName = "en";

        public static string GetString(string token) => GetString(token, currentLanguageName);
        public static string GetString(string token, string language)
        {
            if (token == null) return null;
            if (Table(language).TryGetValue(token, out string text) || Table("en").TryGetValue(token, out text)) return text;
            return token;
        }

        internal static void Set(string token, string text, string language) => Table(language)[token] = text;
        internal static void Clear() { tables.Clear(); currentLanguageName = "en"; }

        static Dictionary<string, string> Table(string language)
        {
            language ??= "en";
            if (!tables.TryGetValue(language, out var table)) tables[language] = table = new Dictionary<string, string>();
            return table;
        }
    }
}
