/*
 * Registers a BepInEx plugin for REPO.exe that binds its pocket, restriction, multiplayer, HUD and
 * behavior settings, checks compatibility through RepoCompat, and applies Harmony patches only if
 * that check passes. The static logger, instance and config entries are filled in during Awake so
 * other code can read them without a plugin reference. PendingRequest is a plain record of a
 * nonce, view ID, timestamp, actor and two strings.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace QuickPocket
{
    /// <summary>
    /// The GUID here is the same string passed to the Harmony constructor in Awake, so both
    /// identifiers stay aligned if one is changed.
    /// </summary>
    [BepInEx.BepInPlugin("com.priverel.quickpocket", "QuickPocket", "1.0.12")]
    [BepInEx.BepInProcess("REPO.exe")]
    public class QuickPocketPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake runs, and it must be set before BindConfigs, which writes to it at its
        /// end.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Assigned as the very first step of Awake, before anything that could fail or return
        /// early.
        /// </summary>
        internal static QuickPocketPlugin Instance;

        internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> PocketKey;
        /// <summary>
        /// Limited to 1 to 8 by the range on its ConfigDescription; the default is 4.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> MaxPocketSlots;
        internal static BepInEx.Configuration.ConfigEntry<float> MaxItemBoundsSize;
        internal static BepInEx.Configuration.ConfigEntry<float> PocketCooldown;

        internal static BepInEx.Configuration.ConfigEntry<bool> AllowWeapons;
        internal static BepInEx.Configuration.ConfigEntry<bool> AllowMelee;
        internal static BepInEx.Configuration.ConfigEntry<bool> AllowOrbs;
        internal static BepInEx.Configuration.ConfigEntry<bool> AllowDrones;
        internal static BepInEx.Configuration.ConfigEntry<bool> AllowEnemyItems;
        internal static BepInEx.Configuration.ConfigEntry<bool> AllowDuplicates;

        /// <summary>
        /// The field name differs from its stored config key, which is "UseHostLimit" rather than
        /// "UseHostPocketLimit".
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> UseHostPocketLimit;
        internal static BepInEx.Configuration.ConfigEntry<int> HostMaxOverride;
        internal static BepInEx.Configuration.ConfigEntry<bool> SyncPocketState;

        internal static BepInEx.Configuration.ConfigEntry<bool> ShowPocketHUD;
        internal static BepInEx.Configuration.ConfigEntry<bool> HudAlwaysVisible;
        internal static BepInEx.Configuration.ConfigEntry<float> HudFadeSeconds;
        internal static BepInEx.Configuration.ConfigEntry<bool> AutoDropIfHandsFull;
        internal static BepInEx.Configuration.ConfigEntry<bool> DropOnDeath;
        internal static BepInEx.Configuration.ConfigEntry<bool> DropOnLevelChange;

        /// <summary>
        /// Stays null when the compatibility check fails, because Awake returns before creating it.
        /// </summary>
        private HarmonyLib.Harmony _harmony;

        /// <summary>
        /// The order matters here. Instance and Log come first because BindConfigs logs through
        /// Log. Configs are bound even when the game is incompatible, so the .cfg file is still
        /// written, but PatchAll is skipped and no patches are applied.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfigs();

            RepoCompat.Initialize();
            // When this check fails, an error is logged and Awake returns, leaving the plugin
            // loaded but inactive.
            if (!RepoCompat.IsCompatible)
            {
                Log.LogError("[QuickPocket] Inicializacao cancelada por incompatibilidade. Ver logs acima.");
                return;
            }

            _harmony = new HarmonyLib.Harmony("com.priverel.quickpocket");
            // PatchAll applies every Harmony patch class in this assembly.
            _harmony.PatchAll();
            Log.LogInfo("[QuickPocket] v1.0.12 (update jogo 06/11) inicializado. Aguardando jogador...");
        }

        private void BindConfigs()
        {
            // The default binding is the H key with no modifiers. Because the value is a
            // KeyboardShortcut, it can also be changed to a key combination in the .cfg file.
            PocketKey = Config.Bind("General", "PocketKey", new BepInEx.Configuration.KeyboardShortcut(KeyCode.H),
                "Key to store/retrieve items from the pocket. Edit via .cfg (not shown in REPOConfig).");
            // AcceptableValueRange keeps the value between 1 and 8, and values in the .cfg outside
            // that range are clamped.
            MaxPocketSlots = Config.Bind("General", "MaxPocketSlots", 4,
                new BepInEx.Configuration.ConfigDescription("Maximum number of pocket slots (personal). Host limit may override this.",
                new BepInEx.Configuration.AcceptableValueRange<int>(1, 8)));
            // The allowed range is 0.1 to 5.0 meters, with a default of 1.25.
            MaxItemBoundsSize = Config.Bind("General", "MaxItemBoundsSize", 1.25f,
                new BepInEx.Configuration.ConfigDescription("Max item size in meters (largest dimension). Items above this are rejected.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 5.0f)));
            // Allowed values run from 0.1 to 2.0 seconds, so a zero or negative cooldown cannot be
            // configured.
            PocketCooldown = Config.Bind("General", "PocketCooldown", 0.5f,
                new BepInEx.Configuration.ConfigDescription("Cooldown in seconds between pocket actions.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 2.0f)));

            AllowWeapons = Config.Bind("Restrictions", "AllowWeapons", false, "Allow storing firearms, explosives and launchers in the pocket.");
            AllowMelee = Config.Bind("Restrictions", "AllowMelee", false, "Allow storing melee weapons in the pocket.");
            AllowOrbs = Config.Bind("Restrictions", "AllowOrbs", true, "Allow storing orbs (health/utility pickups) in the pocket.");
            AllowDrones = Config.Bind("Restrictions", "AllowDrones", false, "Allow storing drones in the pocket.");
            AllowEnemyItems = Config.Bind("Restrictions", "AllowEnemyItems", false, "Allow storing items physically attached to enemy entities.");
            AllowDuplicates = Config.Bind("Restrictions", "AllowDuplicates", true, "Allow storing multiple items of the same type simultaneously.");

            UseHostPocketLimit = Config.Bind("Multiplayer", "UseHostLimit", true, "If true, clients use the host's HostMaxOverride slot limit.");
            // Uses the same 1 to 8 range as MaxPocketSlots, so either source of the limit stays
            // within that span.
            HostMaxOverride = Config.Bind("Multiplayer", "HostMaxOverride", 4,
                new BepInEx.Configuration.ConfigDescription("Slot limit published by the host for the whole room. Requires UseHostLimit=true.",
                new BepInEx.Configuration.AcceptableValueRange<int>(1, 8)));
            SyncPocketState = Config.Bind("Multiplayer", "SyncPocketState", true, "If true, other players see items disappear/reappear when pocketed/retrieved.");

            ShowPocketHUD = Config.Bind("HUD", "ShowPocketHUD", true, "Show the QuickPocket HUD on screen.");
            HudAlwaysVisible = Config.Bind("HUD", "HudAlwaysVisible", false, "If true, HUD stays visible while items are in the pocket. If false, it fades.");
            // The range is 1 to 10 seconds, with a default of 4.
            HudFadeSeconds = Config.Bind("HUD", "HudFadeSeconds", 4.0f,
                new BepInEx.Configuration.ConfigDescription("Seconds the HUD remains visible after a pocket/unpocket action.",
                new BepInEx.Configuration.AcceptableValueRange<float>(1.0f, 10.0f)));
            AutoDropIfHandsFull = Config.Bind("Behavior", "AutoDropIfHandsFull", true, "If hands are occupied when retrieving, drop the item beside the player instead.");
            DropOnDeath = Config.Bind("Behavior", "DropOnDeath", true, "Drop all pocketed items at the death position when the player dies.");
            DropOnLevelChange = Config.Bind("Behavior", "DropOnLevelChange", true, "Drop all pocketed items when the level changes.");

            // Written at Debug level, so it only appears when the BepInEx log filter includes
            // Debug messages.
            Log.LogDebug($"[QuickPocket] Configs carregadas: Key={PocketKey.Value.MainKey} Slots={MaxPocketSlots.Value} HostMax={HostMaxOverride.Value} UseHostLimit={UseHostPocketLimit.Value} Sync={SyncPocketState.Value}");
        }
    }

    /// <summary>
    /// A mutable data holder with no behavior of its own. Every field is assigned once by the
    /// constructor and can still be changed afterwards by code in the same assembly.
    /// </summary>
    internal class PendingRequest
    {
        internal int Nonce;
        internal int ViewID;
        internal float Timestamp;
        internal int Actor;
        internal string Type;
        internal string State;

        /// <summary>
        /// Four of the parameters are numbers and two are strings, so arguments given in the wrong
        /// order still compile; the constructor stores them in exactly the order received.
        /// </summary>
        internal PendingRequest(int nonce, int viewID, float timestamp, int actor, string type, string state)
        {
            Nonce = nonce; ViewID = viewID; Timestamp = timestamp; Actor = actor; Type = type; State = state;
        }
    }
}
