/*
 * Decides whether a grabbable physics object may go into the pocket, and caches the verdict by the
 * GameObject's instance ID until ClearCache is called. Evaluate returns a cached verdict when one
 * exists and otherwise runs Analyse. Analyse rejects in a fixed order: enemies, type classes
 * turned off in config, objects under an enemy or a player, names or root names containing blocked
 * words, hazard-like behaviours, and finally objects whose largest measured dimension is not below
 * the configured limit. Config values are read only when a verdict is first computed, so a cached
 * verdict keeps the settings that were in force then. The file also declares the verdict record
 * and ComponentSnapshot, which pairs an item's network IDs with saved component flags.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace QuickPocket
{
    /// <summary>
    /// Verdict for one object: at most one type flag from ClassifyItem, the size result, and
    /// Eligible together with RejectReason, which is null when eligible.
    /// </summary>
    internal class EligibilityInfo
    {
        public bool IsWeapon;
        public bool IsMelee;
        public bool IsDrone;
        public bool IsOrb;
        public bool IsSmall;
        public bool Eligible;
        public string RejectReason;
        public string ItemName;
        /// <summary>
        /// Assigned only when the size step runs, so it stays 0 for objects rejected earlier. It is
        /// filled in for eligible objects as well as TooLarge ones.
        /// </summary>
        public float RejectedMaxDim;
    }

    internal static class EligibilityChecker
    {
        // Cache por InstanceID do GameObject
        private static readonly Dictionary<int, EligibilityInfo> _cache = new Dictionary<int, EligibilityInfo>();

        // ─────── API defensiva: todas as queries REPO passam pelo RepoCompat ───────
        private static bool IsGun(PhysGrabObject pgo) => RepoCompat.GetIsGun(pgo);
        private static bool IsMelee(PhysGrabObject pgo) => RepoCompat.GetIsMelee(pgo);
        private static bool IsEnemy(PhysGrabObject pgo) => RepoCompat.GetIsEnemy(pgo);
        private static float WidthX(PhysGrabObject pgo) => RepoCompat.GetWidthX(pgo);
        private static float HeightY(PhysGrabObject pgo) => RepoCompat.GetHeightY(pgo);
        private static float LengthZ(PhysGrabObject pgo) => RepoCompat.GetLengthZ(pgo);
        /// <summary>
        /// The item type arrives as an int and is compared against the ItemTypeIds constants in
        /// ClassifyItem.
        /// </summary>
        private static int GetItemTypeInt(ItemAttributes a) => RepoCompat.GetItemType(a);

        // ─────── Cache e avaliacao ───────

        internal static void ClearCache() => _cache.Clear();

        /// <summary>
        /// A null object gets a fresh rejection that is never cached. Otherwise the first call for
        /// an instance ID computes and stores the verdict, and later calls return that same
        /// EligibilityInfo object, so a change made to it by one caller is seen by every other
        /// caller.
        /// </summary>
        internal static EligibilityInfo Evaluate(PhysGrabObject pgo)
        {
            if (pgo == null)
                return MakeReject(null, "NullItem", "PhysGrabObject nulo");

            // The key is the GameObject's instance ID, not the component's, so every
            // PhysGrabObject on one GameObject shares a single verdict.
            int instanceId = pgo.gameObject.GetInstanceID();
            if (_cache.TryGetValue(instanceId, out EligibilityInfo cached))
                return cached;

            EligibilityInfo result = Analyse(pgo);
            _cache[instanceId] = result;
            return result;
        }

        // ─────── Análise completa ───────

        private static EligibilityInfo Analyse(PhysGrabObject pgo)
        {
            // The first rule that matches sets RejectReason and stops. Example: with AllowWeapons
            // false, a gun named "Saw Gun" gets WeaponBlocked and never reaches the "Saw" name
            // test.
            GameObject go = pgo.gameObject;
            string name = go.name;

            // ItemName keeps the raw name, including any "(Clone)" suffix, for the rejection log.
            EligibilityInfo info = new EligibilityInfo { ItemName = name };

            // 1. Inimigo direto — bloqueia sempre
            if (IsEnemy(pgo))
                return Finalise(info, false, "EnemyBlocked");

            // 2. Classificação de tipo
            ClassifyItem(pgo, go, info);

            // 3. Blocos por toggle / tipo
            if (info.IsWeapon && !QuickPocketPlugin.AllowWeapons.Value)
                return Finalise(info, false, "WeaponBlocked");
            if (info.IsMelee && !QuickPocketPlugin.AllowMelee.Value)
                return Finalise(info, false, "MeleeBlocked");
            if (info.IsDrone && !QuickPocketPlugin.AllowDrones.Value)
                return Finalise(info, false, "DroneBlocked");
            // An object that ClassifyItem left unclassified passes every toggle check here.
            if (info.IsOrb && !QuickPocketPlugin.AllowOrbs.Value)
                return Finalise(info, false, "OrbBlocked");

            // 4. Defesa adicional: item diretamente no corpo do inimigo
            if (!QuickPocketPlugin.AllowEnemyItems.Value &&
                go.GetComponentInParent<EnemyParent>() != null)
                return Finalise(info, false, "EnemyParentBlocked");

            // 5. Bloqueios por jogador e por nome
            if (go.GetComponentInParent<PlayerAvatar>() != null)
                return Finalise(info, false, "PlayerObjectBlocked");

            // Unity adds "(Clone)" to instantiated objects, so it is stripped from both the
            // object's name and its hierarchy root's name. This lets a child part of a blocked
            // prop be caught through the root's name.
            string cleanName = go.name.Replace("(Clone)", "").Trim();
            string rootCleanName = go.transform.root.gameObject.name.Replace("(Clone)", "").Trim();

            // Contains does a case-insensitive substring match, so "Cart" also matches a name such
            // as "Cartridge".
            if (Contains(cleanName, "Player Tumble") || Contains(rootCleanName, "Player Tumble"))
                return Finalise(info, false, "PlayerBodyBlocked");
            if (Contains(cleanName, "Player Death Head") || Contains(rootCleanName, "Player Death Head"))
                return Finalise(info, false, "PlayerDeathHeadBlocked");

            if (Contains(cleanName, "Phase Bridge") || Contains(rootCleanName, "Phase Bridge") ||
                Contains(cleanName, "PhaseBridge") || Contains(rootCleanName, "PhaseBridge"))
                return Finalise(info, false, "PhaseBridgeBlocked");
            if (Contains(cleanName, "Door") || Contains(rootCleanName, "Door") ||
                Contains(cleanName, "Hinge") || Contains(rootCleanName, "Hinge"))
                return Finalise(info, false, "WorldPropBlocked");
            if (Contains(cleanName, "Cart") || Contains(rootCleanName, "Cart") ||
                Contains(cleanName, "Truck") || Contains(rootCleanName, "Truck") ||
                Contains(cleanName, "Fridge") || Contains(rootCleanName, "Fridge"))
                return Finalise(info, false, "WorldPropBlocked");
            if (Contains(cleanName, "Scream Doll") || Contains(rootCleanName, "Scream Doll") ||
                Contains(cleanName, "Screen Doll") || Contains(rootCleanName, "Screen Doll"))
                return Finalise(info, false, "ScreamDollBlocked");
            if (Contains(cleanName, "Upgrade") || Contains(rootCleanName, "Upgrade"))
                return Finalise(info, false, "UpgradeBlocked");
            if (Contains(cleanName, "Deployable") || Contains(rootCleanName, "Deployable"))
                return Finalise(info, false, "DeployableBlocked");
            // The behaviour-type scan runs only after all the name tests fail, because it walks
            // every behaviour in the hierarchy.
            if (Contains(cleanName, "Saw") || Contains(rootCleanName, "Saw") ||
                Contains(cleanName, "Blade") || Contains(rootCleanName, "Blade") ||
                Contains(cleanName, "Hazard") || Contains(rootCleanName, "Hazard") ||
                HasDangerousComponent(go))
                return Finalise(info, false, "SpecialItemBlocked");

            // 6. Tamanho
            float actualMaxDim;
            // On a TooLarge rejection, RejectedMaxDim keeps the measured size so it can be
            // compared against MaxItemBoundsSize.
            info.IsSmall = IsSmallItem(pgo, out actualMaxDim);
            info.RejectedMaxDim = actualMaxDim;

            if (!info.IsSmall)
                return Finalise(info, false, "TooLarge");

            return Finalise(info, true, null);
        }

        // ─────── Classificação ───────

        private static void ClassifyItem(PhysGrabObject pgo, GameObject go, EligibilityInfo info)
        {
            // Armas por detecção direta do REPO
            if (IsGun(pgo))
            {
                info.IsWeapon = true;
                return;
            }

            // A gun check that succeeds returns before the melee check, and each later branch also
            // returns, so no more than one type flag is ever set.
            if (IsMelee(pgo))
            {
                info.IsMelee = true;
                return;
            }

            // Without ItemAttributes the object stays unclassified, so no toggle can block it and
            // it goes on to the name and size checks.
            ItemAttributes attrs = go.GetComponent<ItemAttributes>();
            if (attrs == null) return;

            int itemType = GetItemTypeInt(attrs);
            switch (itemType)
            {
                case ItemTypeIds.GUN:
                case ItemTypeIds.LAUNCHER:
                case ItemTypeIds.GRENADE:
                case ItemTypeIds.MINE:
                    info.IsWeapon = true;
                    return;
                case ItemTypeIds.MELEE:
                    info.IsMelee = true;
                    return;
                case ItemTypeIds.DRONE:
                    info.IsDrone = true;
                    return;
                case ItemTypeIds.ORB:
                    info.IsOrb = true;
                    return;
            }
        }

        // ─────── Tamanho ───────

        private static bool IsSmallItem(PhysGrabObject pgo, out float maxDim)
        {
            maxDim = 0f;
            // The limit is read on every size check, but the result is then cached along with the
            // rest of the verdict.
            float limit = QuickPocketPlugin.MaxItemBoundsSize.Value;

            // 1. Via dimensoes do RepoCompat — abordagem principal
            float dimX = WidthX(pgo);
            float dimY = HeightY(pgo);
            float dimZ = LengthZ(pgo);

            // The dimensions are used only when all three are finite and non-negative and at least
            // one is positive. All-zero dimensions fall through to the collider step.
            if (IsValidDim(dimX) && IsValidDim(dimY) && IsValidDim(dimZ) &&
                (dimX > 0f || dimY > 0f || dimZ > 0f))
            {
                maxDim = Mathf.Max(dimX, dimY, dimZ);
                QuickPocketPlugin.Log.LogDebug($"[QP] Size/{pgo.gameObject.name}: dims=({dimX:F2},{dimY:F2},{dimZ:F2}) max={maxDim:F2} limit={limit}");
                // The comparison is strict. With dimensions (0.3, 0.5, 0.2) the max is 0.5: a
                // limit of 0.6 returns true, and a limit of 0.5 returns false.
                return maxDim < limit;
            }

            // 2. Fallback: bounds reais dos colliders filhos
            Collider[] colliders = pgo.gameObject.GetComponentsInChildren<Collider>(includeInactive: false);
            if (colliders.Length > 0)
            {
                // A new Bounds is centred at the origin. Seeding it with the first collider's
                // bounds, instead of encapsulating into it, keeps (0,0,0) out of the box.
                Bounds combined = new Bounds();
                bool first = true;
                foreach (Collider col in colliders)
                {
                    // Disabled and trigger colliders are skipped. Collider bounds are world-space
                    // axis-aligned boxes, so a rotated item can measure larger than its local
                    // extent.
                    if (!col.enabled || col.isTrigger) continue;
                    if (first) { combined = col.bounds; first = false; }
                    else { combined.Encapsulate(col.bounds); }
                }
                // If first is still true, every collider was disabled or a trigger, and the check
                // moves on to renderers.
                if (!first)
                {
                    maxDim = Mathf.Max(combined.size.x, combined.size.y, combined.size.z);
                    QuickPocketPlugin.Log.LogDebug($"[QP] Size/{pgo.gameObject.name}: fallback-colliders max={maxDim:F2} limit={limit}");
                    return maxDim < limit;
                }
            }

            // 3. Fallback: bounds dos renderers
            Renderer[] renderers = pgo.gameObject.GetComponentsInChildren<Renderer>(includeInactive: false);
            if (renderers.Length > 0)
            {
                Bounds combined = new Bounds();
                bool first = true;
                foreach (Renderer rend in renderers)
                {
                    // Disabled renderers are skipped, using the same seeding of the box from the
                    // first enabled one.
                    if (!rend.enabled) continue;
                    if (first) { combined = rend.bounds; first = false; }
                    else { combined.Encapsulate(rend.bounds); }
                }
                if (!first)
                {
                    maxDim = Mathf.Max(combined.size.x, combined.size.y, combined.size.z);
                    QuickPocketPlugin.Log.LogDebug($"[QP] Size/{pgo.gameObject.name}: fallback-renderers max={maxDim:F2} limit={limit}");
                    return maxDim < limit;
                }
            }

            // 4. Último recurso: escala do transform
            Vector3 scale = pgo.gameObject.transform.localScale;
            // When nothing else can be measured, the largest localScale component is taken as the
            // size. It ignores the mesh's actual extent and any parent scale.
            maxDim = Mathf.Max(scale.x, scale.y, scale.z);
            QuickPocketPlugin.Log.LogDebug($"[QP] Size/{pgo.gameObject.name}: fallback-scale max={maxDim:F2} limit={limit}");
            return maxDim < limit;
        }

        // ─────── Auxiliares ───────

        private static bool Contains(string source, string value) =>
            source != null && source.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Searches the object and all of its children, including inactive ones, for a behaviour
        /// whose type name contains any listed fragment, ignoring case.
        /// </summary>
        private static bool HasDangerousComponent(GameObject go)
        {
            if (go == null) return false;
            foreach (var behaviour in go.GetComponentsInChildren<Behaviour>(true))
            {
                // Null entries are skipped so that GetType is never called on them.
                if (behaviour == null) continue;
                string typeName = behaviour.GetType().Name;
                if (Contains(typeName, "IceSaw") || Contains(typeName, "SawBlade") ||
                    Contains(typeName, "ValuableSaw") || Contains(typeName, "HurtCollider") ||
                    Contains(typeName, "Hazard"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects NaN, either infinity and negatives. Zero is accepted, which is why the caller
        /// separately requires at least one positive dimension.
        /// </summary>
        private static bool IsValidDim(float v) =>
            !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f;

        /// <summary>
        /// Fills in the given record and returns it unchanged otherwise. Only rejections are
        /// logged.
        /// </summary>
        private static EligibilityInfo Finalise(EligibilityInfo info, bool eligible, string reason)
        {
            info.Eligible = eligible;
            info.RejectReason = reason;
            if (!eligible)
                QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Rejected: Item={info.ItemName} Reason={reason}");
            return info;
        }

        /// <summary>
        /// When no record is given, the name argument becomes ItemName on a new record.
        /// </summary>
        private static EligibilityInfo MakeReject(EligibilityInfo info, string name, string reason)
        {
            if (info == null) info = new EligibilityInfo { ItemName = name };
            return Finalise(info, false, reason);
        }
    }

    // ─────── Componentes do Pocket ───────

    internal class ComponentSnapshot
    {
        public int ViewID;
        public int ActorNumber;
        public string ItemName;

        /// <summary>
        /// Each tuple pairs a component with the enabled flag recorded for it, so the component and
        /// its state stay together in one array entry.
        /// </summary>
        public (Collider col, bool wasEnabled)[] ModifiedColliders;
        public (Renderer ren, bool wasEnabled)[] ModifiedRenderers;
        public (GameObject obj, int origLayer)[] ModifiedLayers;
        /// <summary>
        /// Tells whether the three original rigidbody flags that follow hold recorded values.
        /// </summary>
        public bool ModifiedRigidbody;
        public bool OriginalKinematic;
        public bool OriginalGravity;
        public bool OriginalDetectCollisions;
        public bool PgoWasEnabled;
        public (Light light, bool wasEnabled)[] ModifiedLights;
        /// <summary>
        /// For audio, the enabled, playing, mute and volume values are all recorded per source.
        /// </summary>
        public (AudioSource src, bool wasEnabled, bool wasPlaying, bool origMute, float origVolume)[] ModifiedAudioSources;
        public (ParticleSystem ps, bool wasPlaying)[] ModifiedParticleSystems;
        public TrailRenderer[] ModifiedTrailRenderers;
        public LineRenderer[] ModifiedLineRenderers;
        public (Behaviour behaviour, bool origEnabled)[] ModifiedBehaviours;
        public MapValuable MapValuableMarker;
        public SpriteRenderer MapValuableSpriteRenderer;
    }
}
