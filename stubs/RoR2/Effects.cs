// Stand-in for the game's effects, indicators, boss groups, HUD parts (RoR2.UI), audio settings and expansions.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public Color32 color = (Color32)Color.white;
        public uint genericUInt;
        public float genericFloat;
        public bool genericBool;
        GameObject reference;

        public void SetNetworkedObjectReference(GameObject networkedObject) => reference = networkedObject;
        public GameObject ResolveNetworkedObjectReference() => reference ? reference : null;
        internal EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public static class EffectManager
    {
        // The effect prefab's instance at the data's origin and rotation, carrying a copy of the data.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            // The transmit argument is ignored, so the effect is only made locally. In the game,
            // transmit decides whether the effect is also sent to the other peers.
            var instance = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            instance.SetActive(true);
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public EffectData effectData;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    // A visual marker made from its prefab, parented to the target, while active.
    public class Indicator
    {
        public readonly GameObject owner, visualizerPrefab;
        public Transform targetTransform;
        public GameObject visualizerInstance { get; private set; }
        bool isActive;

        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }

        public bool active
        {
            get => isActive;
            set
            {
                if (isActive == value) return;
                isActive = value;
                if (value && visualizerPrefab)
                {
                    visualizerInstance = targetTransform ? Object.Instantiate(visualizerPrefab, targetTransform, false) : Object.Instantiate(visualizerPrefab);
                    visualizerInstance.SetActive(true);
                }
                else if (!value && visualizerInstance) { Object.Destroy(visualizerInstance); visualizerInstance = null; }
            }
        }
    }

    public class CombatSquad : MonoBehaviour
    {
        readonly List<CharacterMaster> members = new List<CharacterMaster>();
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => members.AsReadOnly();
        public void AddMember(CharacterMaster memberMaster) { if (!members.Contains(memberMaster)) members.Add(memberMaster); }
    }

    // A boss fight; its total is the largest combined maximum health its members have shown.
    public class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;
        public float totalMaxObservedMaxHealth { get; private set; }

        void FixedUpdate()
        {
            if (!combatSquad) return;
            float total = 0f;
            foreach (var member in combatSquad.readOnlyMembersList)
            {
                var body = member ? member.GetBody() : null;
                if (body) total += body.maxHealth + body.maxShield;
            }
            totalMaxObservedMaxHealth = Mathf.Max(totalMaxObservedMaxHealth, total);
        }
    }

    // The game's volume settings, read as "0".."100" through GetString.
    public static class AudioManager
    {
        public sealed class VolumeConVar
        {
            string value = "100";
            /// <summary>
            /// This only stores the text. In the game, setting these volume console variables also
            /// changes the sound engine's volume.
            /// </summary>
            public string GetString() => value;
            public void SetString(string newValue) => value = newValue;
        }

        public static readonly VolumeConVar cvVolumeMaster = new VolumeConVar(), cvVolumeSfx = new VolumeConVar();
        internal static void Reset() { cvVolumeMaster.SetString("100"); cvVolumeSfx.SetString("100"); }
    }
}

namespace RoR2.UI
{
    public class HudElement : MonoBehaviour { }

    public class CrosshairController : MonoBehaviour
    {
        public struct SpritePosition { }
        public struct SkillStockSpriteDisplay { }
        public SpritePosition[] spriteSpreadPositions;
        public SkillStockSpriteDisplay[] skillStockSpriteDisplays;
        public RawImage[] remapSprites;
    }

    // Shows the first live boss group; its fill bar is a child image.
    public class HUDBossHealthBarController : MonoBehaviour
    {
        [SerializeField] private Image fillRectImage;
        private BossGroup currentBossGroup;

        void Awake()
        {
            fillRectImage = new GameObject("FillRect", typeof(RectTransform)).AddComponent<Image>();
            fillRectImage.transform.SetParent(transform, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            // This only picks the group; the fill image is never sized. The game's controller also
            // draws the bar and its label from the boss group's health.
            var groups = FindObjectsOfType<BossGroup>();
            currentBossGroup = groups.Length > 0 ? groups[0] : null;
        }
    }
}

// src names the namespace RoR2.Audio but none of its types; this one keeps the namespace in the assembly.
namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex { Invalid = -1 }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionRequirementComponent : MonoBehaviour { }
}
