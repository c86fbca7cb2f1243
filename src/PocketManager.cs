/*
 * Keeps a per-player pocket of grabbed physics objects: a key press while holding something hides
 * that object after saving its state in a snapshot, and a press with empty hands restores the
 * newest entry at a probed drop point near the player. In multiplayer the local list is published
 * as a room property "QP_<actor>", which every other client diffs to hide or restore those items.
 * Non-master clients ask the master client through custom Photon events to host an item or drop
 * it, and each answer is matched to its request by nonce. Update runs a once-per-second re-hide of
 * items whose state has drifted, late-join retries, request timeouts and a HUD gate that waits for
 * loading to end and the level state to settle. Scene, death, level-change, main-menu and
 * room-leave hooks reset the shared state.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace QuickPocket
{
    /// <summary>
    /// One live instance is reached through Instance. OnEnable registers it with Photon, which
    /// delivers the room-property, event and join/leave callbacks implemented below. An older
    /// instance stays alive but stops working: Update, OnGUI, OnSceneLoaded and
    /// OnLoadingAnimationComplete return early when it is not Instance or when its
    /// _managerGeneration no longer matches the static _hudGeneration.
    /// </summary>
    public class PocketManager : MonoBehaviour, IInRoomCallbacks, IMatchmakingCallbacks, IOnEventCallback
    {
        // -------------------------------------------------------------------
        // Singleton e estado
        // -------------------------------------------------------------------
        internal static PocketManager Instance { get; private set; }

        /// <summary>
        /// Filled on the first TrySemiRunIsLevel call. Because the flag below is set before the
        /// lookup, a method that is not found stays null and is never searched for again.
        /// </summary>
        private static MethodInfo _runIsLevelMethod = null;
        private static bool _runIsLevelChecked = false;

        // LoadingUI.levelAnimationCompleted (private instance field, bool)
        private static FieldInfo _loadingUIAnimCompleted = null;

        // HUD oculto durante transicoes; liberado no Update apos gameplay confirmado.
        private bool _hudSuppressedForTransition = true;

        // Estado de loading cacheado a cada frame no Update.
        private bool _cachedIsLoading = true;  // starts true: HUD hidden until LoadingUI explicitly signals completion

        // Manager generation — incremented on resets so stale Update() instances self-deactivate.
        private static int _hudGeneration = 0;       // static: survives manager destroy/recreate
        /// <summary>
        /// Starts at -1 until Awake copies the static counter. Every path that increments
        /// _hudGeneration (OnSceneLoaded, HandleLevelChange, ClearAllState) copies the new value
        /// into the calling instance in the same step. Any other instance is then left with an
        /// older number and fails the generation guards.
        /// </summary>
        private int _managerGeneration = -1;

        /// <summary>
        /// Ordered keys of the items this player has pocketed: ViewIDs in multiplayer,
        /// GetInstanceID values in single player. TryUnpocket always takes the last entry, so the
        /// list works as a stack. It also holds items the master client hosts for this client, and
        /// PublishPocketedItems sends the whole list as an int array.
        /// </summary>
        private readonly List<int> _localPocket = new List<int>();
        /// <summary>
        /// Snapshots for items hidden by this client, under the same keys as _localPocket. Items
        /// hosted by the master are never added here; their snapshots live in _remoteSnapshots.
        /// </summary>
        private readonly Dictionary<int, ComponentSnapshot> _snapshots = new Dictionary<int, ComponentSnapshot>();
        /// <summary>
        /// In single player there is no PhotonView to look a key up by, so this map from instance
        /// ID to object is what FindPocketedObject uses.
        /// </summary>
        private readonly Dictionary<int, GameObject> _singleplayerObjects = new Dictionary<int, GameObject>();
        /// <summary>
        /// For each remote actor, the viewIDs last read from that actor's room property. Only the
        /// non-master branch of ProcessRemotePocketUpdate writes it; the master tracks the same
        /// information in _hostedPockets.
        /// </summary>
        private readonly Dictionary<int, List<int>> _remoteHides = new Dictionary<int, List<int>>();
        /// <summary>
        /// ViewIDs that are listed as pocketed but were not yet found through PhotonView.Find,
        /// mapped to a deadline of Time.time + LATE_JOIN_TIMEOUT. The next map holds the owning
        /// actor for each. ProcessPendingLateJoin retries both every frame until the view appears
        /// or the deadline passes.
        /// </summary>
        private readonly Dictionary<int, float> _pendingLateJoin = new Dictionary<int, float>();
        private readonly Dictionary<int, int> _pendingLateJoinActors = new Dictionary<int, int>();
        /// <summary>
        /// Keys already restored by TryUnpocket and waiting for ConfirmAndFinalizeDrop.
        /// EnforcePocketState skips these keys so it does not hide the item again mid-drop, and
        /// TryUnpocket refuses to act on them.
        /// </summary>
        private readonly HashSet<int> _pendingRestore = new HashSet<int>();

        // MasterClient state: key = ActorNumber of the remote player whose PGO is hosted here.
        // Value = list of (viewID, snapshot) so we can restore on drop/disconnect.
        private readonly Dictionary<int, List<(int viewID, ComponentSnapshot snap)>> _hostedPockets
            = new Dictionary<int, List<(int, ComponentSnapshot)>>();

        // Cache de snapshots de itens remotamente pocketados (chave = viewID).
        private readonly Dictionary<int, ComponentSnapshot> _remoteSnapshots = new Dictionary<int, ComponentSnapshot>();

        // ViewIDs do LOCAL que estao fisicamente sob custodia do host master client.
        // Usado para decidir se o drop deve enviar 74 (drop hosted) em vez de restaurar localmente.
        private readonly HashSet<int> _clientHostedItems = new HashSet<int>();

        // -------------------------------------------------------------------
        // Timers e flags
        // -------------------------------------------------------------------
        private bool _isPocketing = false;
        /// <summary>
        /// Set to PocketCooldown in the finally blocks of TryPocket and TryUnpocket, so every
        /// attempt starts it, including rejected ones. Update decrements it by Time.deltaTime, and
        /// HandlePocketKey ignores the key while it is above zero.
        /// </summary>
        private float _cooldownTimer = 0f;
        /// <summary>
        /// Time of the last EnforcePocketState run. Update calls it again once more than one second
        /// has passed.
        /// </summary>
        private float _lastEnforce = 0f;
        /// <summary>
        /// Set only in Awake and checked by ShouldRenderHud. An instance whose Awake has not run
        /// never draws the HUD.
        /// </summary>
        private bool _hasLocalPocketManager = false; // set in Awake

        // HUD stabilization for fresh avatars.
        // _hudGameplayReady: true after RunIsLevel has been true for HUD_STABLE_FRAMES consecutive
        //   checks AND at least HUD_UNLOCK_MIN_WAIT after the loading animation completed.
        // _cachedRunIsLevel: updated every frame in Update().
        private bool  _hudGameplayReady   = false;
        /// <summary>
        /// Refreshed from TrySemiRunIsLevel once per Update and read by OnGUI and
        /// HandleHostPocketRequest, so reflection runs once per frame instead of once per reader.
        /// </summary>
        private bool  _cachedRunIsLevel   = false;
        /// <summary>
        /// Worked example: if the loading animation is marked done at t=10, frames before t=12 fail
        /// minWaitOk and reset the streak. From t=12 each frame where RunIsLevel is true adds one,
        /// so the HUD unlocks on the fifth such frame in a row.
        /// </summary>
        private const int HUD_STABLE_FRAMES = 5;
        private int   _runIsLevelTrueStreak = 0;
        private const float HUD_UNLOCK_MIN_WAIT = 2f; // seconds after animDone before unlocking

        // LoadingUI animation lifecycle — authoritative clock for the min-wait and HUD unlock.
        private bool  _loadingAnimDone     = false;
        /// <summary>
        /// Set as soon as any Update sees the loading UI active. The fallback in Update only marks
        /// the animation done after a loading phase has actually been seen, which rules out a
        /// false-to-false sequence.
        /// </summary>
        private bool  _loadingUIWasSeen    = false;
        /// <summary>
        /// The reference time for the HUD_UNLOCK_MIN_WAIT check. Whether it comes from
        /// OnLoadingAnimationComplete or from the Update fallback, it is recorded at the moment
        /// _loadingAnimDone becomes true.
        /// </summary>
        private float _loadingAnimDoneTime = 0f;

        // -------------------------------------------------------------------
        // HUD (OnGUI inline)
        // -------------------------------------------------------------------
        private string _hudActionMessage = "";
        /// <summary>
        /// Starts far in the past, so elapsed time exceeds any fade duration before the first
        /// message is set.
        /// </summary>
        private float  _hudActionMessageTime = -999f;

        // -------------------------------------------------------------------
        // Geometry-safe drop direction cache
        // -------------------------------------------------------------------
        private int _dropCandidateIndex    = 0;
        /// <summary>
        /// Time of the last successful drop search. If more than DROP_RESET_SECS pass before the
        /// next search, the rotation through candidate angles starts again at index 0.
        /// </summary>
        private float _dropCandidateResetT = 0f;
        /// <summary>
        /// Six seconds of drop inactivity resets _dropCandidateIndex, which keeps a burst of drops
        /// fanning around the player but restarts at the preferred direction later.
        /// </summary>
        private const float DROP_RESET_SECS = 6f;

        // -------------------------------------------------------------------
        // Protocolo MasterClient (eventos customizados Photon)
        // -------------------------------------------------------------------
        private const byte EV_REQUEST_POCKET = 71;
        private const byte EV_ACK_POCKET     = 72;
        private const byte EV_DENY_POCKET    = 73;
        private const byte EV_REQUEST_DROP   = 74;
        private const byte EV_ACK_DROP       = 75;
        private const byte EV_DENY_DROP      = 76;

        /// <summary>
        /// CheckRequestTimeouts discards a pending entry once it is more than five seconds old. An
        /// ACK arriving after that finds no matching nonce, and HandleClientPocketAck and
        /// HandleClientDropAck ignore it.
        /// </summary>
        private const float MP_REQUEST_TIMEOUT = 5f;
        /// <summary>
        /// Incremented before each request, so the first nonce is 1. It is the key of the pending
        /// dictionaries and is echoed back by the master. ClearAllState resets it to 0.
        /// </summary>
        private int _nonce = 0;

        // Pending ACKs de cliente aguardando resposta do master client (limpos por timeout/cancel).
        private readonly Dictionary<int, PendingRequest> _pendingPocketAcks = new Dictionary<int, PendingRequest>();
        /// <summary>
        /// Both maps are keyed by nonce, not by viewID. HasPendingRequest therefore scans the
        /// values to find a request for a given viewID, and TryPocket and TryUnpocket use it to
        /// block a second request for the same item.
        /// </summary>
        private readonly Dictionary<int, PendingRequest> _pendingDropAcks   = new Dictionary<int, PendingRequest>();

        // -------------------------------------------------------------------
        // Cache de room properties do host
        // -------------------------------------------------------------------
        private int _cachedEffectiveLimit = -1; // -1 = nao sincronizado
        /// <summary>
        /// False until ReadHostLimit finds both host properties. While false, GetEffectiveLimit
        /// returns -1 in multiplayer, which makes TryPocket refuse and the HUD show the sync text.
        /// </summary>
        private bool _limitSynced = false;
        /// <summary>
        /// Makes ProcessLateJoin a one-time step per room; both Start and OnJoinedRoom may call it.
        /// ClearAllState resets it so the next room is processed again.
        /// </summary>
        private bool _lateJoinProcessed = false;

        /// <summary>
        /// Room-property keys written by the host. They share the "QP_" prefix with the per-actor
        /// keys, so both property scanners exclude them by exact name before parsing an actor
        /// number from the suffix.
        /// </summary>
        private const string PROP_HOST_MAX_SLOTS = "QP_HostMaxSlots";
        private const string PROP_USE_HOST_LIMIT = "QP_UseHostLimit";
        /// <summary>
        /// The number of seconds a viewID that is listed but not yet instantiated is retried before
        /// ProcessPendingLateJoin gives up on it.
        /// </summary>
        private const float LATE_JOIN_TIMEOUT = 10f;

        // -------------------------------------------------------------------
        // Drop geometry-safe (pesquisa 360 + validacoes da esfera + ground cast)
        // -------------------------------------------------------------------
        private const float DROP_SEARCH_RADIUS    = 1.2f;
        /// <summary>
        /// Worked numbers for one candidate: the ring point is 1.2 m from the player and 0.8 m
        /// above the player's feet. The ground ray reaches 4 m down, to 3.2 m below the feet. The
        /// floor found must lie within 1.5 m of the player's floor. The item is placed 0.2 m above
        /// it, the test sphere has a radius of 0.28 m, and the ray upward must find nothing within
        /// 0.5 m.
        /// </summary>
        private const float DROP_SPHERE_R         = 0.28f;
        private const float DROP_MAX_FLOOR_DELTA  = 1.5f;
        private const float DROP_ITEM_HEIGHT      = 0.2f;   // eleva o ponto de drop acima do chao
        private const float DROP_CEILING_MIN      = 0.5f;
        private const float DROP_GROUND_CAST      = 4f;

        /// <summary>
        /// Both tables hold the same twelve angles in 30-degree steps, measured from the flattened
        /// camera forward. The side table tries the perpendicular directions first and is used when
        /// the player's hands are full.
        /// </summary>
        private static readonly float[] DROP_ANGLES_NORMAL =
            { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 120f, -120f, 150f, -150f, 180f };
        private static readonly float[] DROP_ANGLES_SIDE =
            { 90f, -90f, 60f, -60f, 120f, -120f, 0f, 30f, -30f, 150f, -150f, 180f };

        /// <summary>
        /// Shared static buffer for OverlapSphereNonAlloc, so a sphere test allocates nothing. At
        /// most 32 colliders are examined per test.
        /// </summary>
        private static readonly Collider[] _overlapBuffer = new Collider[32];

        /// <summary>
        /// Stays -1 until EnsureLayersInitialized runs. NameToLayer also returns -1 for a layer
        /// name that does not exist, and the &gt;= 0 check in IsDropSphereClear then skips the
        /// layer filter.
        /// </summary>
        private static int _layerRoomVolume = -1;
        private static bool _layersInitialized = false;

        // Tolerancia de posicao final na confirmacao do drop.
        private const float DROP_CONFIRM_MAX_DIST_CHOSEN = 1f;
        /// <summary>
        /// Tolerances ConfirmAndFinalizeDrop applies 0.3 s after restoring an item: within 1 m of
        /// the chosen point, within 2.5 m of where the player stood, and within 1 m vertically of
        /// the chosen point.
        /// </summary>
        private const float DROP_CONFIRM_MAX_DIST_PLAYER = 2.5f;
        private const float DROP_CONFIRM_MAX_DELTA_Y = 1f;

        // -------------------------------------------------------------------
        // Unity lifecycle
        // -------------------------------------------------------------------

        private void Awake()
        {
            // Instance is reassigned to the newest manager either way. Only the log line differs,
            // and an older instance is then stopped by the this != Instance guards.
            if (Instance != null && Instance != this)
            {
                QuickPocketPlugin.Log.LogDebug(
                    $"[QP:Manager] stale suppressed id={Instance.GetInstanceID()} -> new id={GetInstanceID()} gen={_hudGeneration}");
            }
            else
            {
                QuickPocketPlugin.Log.LogDebug(
                    $"[QP:Manager] instance set id={GetInstanceID()} gen={_hudGeneration}");
            }
            // Resets the HUD lifecycle so a new manager always starts with the HUD hidden until
            // loading completion and stable level frames are observed again. Pocket contents are
            // not touched here.
            Instance                     = this;
            _managerGeneration           = _hudGeneration;
            _hasLocalPocketManager       = true;
            _hudSuppressedForTransition  = true;
            _runIsLevelTrueStreak        = 0;
            _loadingAnimDone             = false;
            _loadingUIWasSeen            = false;
            _loadingAnimDoneTime         = 0f;
        }

        /// <summary>
        /// Unity calls this when the component is destroyed, for example on scene unload.
        /// </summary>
        private void OnDestroy()
        {
            // Only reset Instance when THIS object is the current Instance.
            // A stale old-manager OnDestroy must not null the new manager's reference.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Registers for every Photon callback interface this class implements, so room-property
        /// updates, custom events and join/leave callbacks arrive while the component is enabled.
        /// OnDisable removes exactly the same registrations to avoid duplicate delivery.
        /// </summary>
        private void OnEnable()
        {
            // OnEnable/OnDisable (re)subscribe callbacks after scene transitions.
            PhotonNetwork.AddCallbackTarget(this);
            SceneManager.sceneLoaded += OnSceneLoaded;
            QuickPocketPlugin.Log.LogDebug("[QuickPocket] PocketManager: callbacks Photon + SceneManager registrados.");
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// After a scene load the current instance bumps the generation and returns to the
        /// suppressed HUD state. This invalidates any instance still holding the old generation.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Resets HUD state after a scene load, unless this instance is stale.
            if (this != Instance)
            {
                return;
            }
            if (_managerGeneration != _hudGeneration)
            {
                return;
            }
            // Guard: skip if the HUD is already suppressed for this cycle.
            if (_hudSuppressedForTransition && !_hudGameplayReady)
            {
                return;
            }
            // Incrementing the static counter and copying it here in the same call keeps this
            // instance current while leaving every other instance stale.
            _hudGeneration++;
            _hudGameplayReady       = false;
            _hudSuppressedForTransition = true;
            _runIsLevelTrueStreak   = 0;
            _loadingAnimDone        = false;
            _loadingUIWasSeen       = false;
            // _cachedIsLoading deliberately NOT reset: it is refreshed every frame in Update().
            _managerGeneration = _hudGeneration;
            QuickPocketPlugin.Log.LogDebug(
                $"[QP:HUDState] gen={_hudGeneration} allowed=false reason=SceneLoaded scene={scene.name}");
        }

        /// <summary>
        /// Start runs after Awake and OnEnable. ProcessLateJoin guards itself with
        /// _lateJoinProcessed, so running it from both here and OnJoinedRoom has no double effect.
        /// </summary>
        private void Start()
        {
            // Redundancy only: OnJoinedRoom already processes late-join for normal Photon joins.
            if (PhotonNetwork.InRoom)
                ProcessLateJoin();
        }

        /// <summary>
        /// Order matters: the timers, enforcement, late-join retries and timeouts run first. Then
        /// the loading and RunIsLevel values are refreshed before the HUD gate reads them, and the
        /// key press is handled last.
        /// </summary>
        private void Update()
        {
            if (this != Instance) return;
            // Skip execution if this instance belongs to an older generation.
            if (_managerGeneration != _hudGeneration) return;
            // --- Cooldown decrement ---
            if (_cooldownTimer > 0f)
                _cooldownTimer -= Time.deltaTime;

            // --- Periodic enforcement ---
            if (Time.time - _lastEnforce > 1f)
            {
                // Runs at most about once per second rather than every frame. It re-hides pocketed
                // objects whose state no longer matches their snapshot and drops keys whose
                // objects are gone.
                EnforcePocketState();
                _lastEnforce = Time.time;
            }

            // --- LateJoin pendente ---
            if (_pendingLateJoin.Count > 0)
                ProcessPendingLateJoin();

            // --- Timeout de pending requests ---
            if (_pendingPocketAcks.Count > 0 || _pendingDropAcks.Count > 0)
                CheckRequestTimeouts();

            // Cache loading state each frame so OnGUI reads it without reflection cost.
            _cachedIsLoading = IsLoadingActive();

            // Capture the moment the loading UI has been observed before hiding.
            // Required for fresh avatars (login), which have no fade-to-black
            // flow: animDone must wait for the actual Show -> Hide cycle instead
            // of synthesizing it from non-loading state (False -> False).
            if (_cachedIsLoading)
                _loadingUIWasSeen = true;

            // Fallback: if the OnLoadingAnimationComplete Harmony patch did
            // not fire, promote the LoadingUI observation into the same condition.
            _cachedRunIsLevel = TrySemiRunIsLevel();
            // Worked case: the loading UI was seen active on some earlier frame, this frame it is
            // inactive, and RunIsLevel is true. The animation is then marked done now, even when
            // no completion signal arrived, and the two-second wait starts from this time.
            if (!_loadingAnimDone && _loadingUIWasSeen && !_cachedIsLoading && _cachedRunIsLevel)
            {
                _loadingAnimDone     = true;
                _loadingAnimDoneTime = Time.time;
                QuickPocketPlugin.Log.LogDebug(
                    $"[QP:HUDState] gen={_hudGeneration} loadingAnimDone=true reason=Fallback");
            }

            // Unlock HUD after RunIsLevel stays true for HUD_STABLE_FRAMES consecutive checks,
            // AND at least HUD_UNLOCK_MIN_WAIT has elapsed since the animation completed.
            if (_hudSuppressedForTransition)
            {
                // If _loadingAnimDone is still false, _loadingAnimDoneTime may hold an old value,
                // but the combined condition below still fails and resets the streak.
                bool minWaitOk = (Time.time - _loadingAnimDoneTime) >= HUD_UNLOCK_MIN_WAIT;
                if (_cachedRunIsLevel && _loadingAnimDone && minWaitOk)
                {
                    _runIsLevelTrueStreak++;
                    if (_runIsLevelTrueStreak >= HUD_STABLE_FRAMES)
                    {
                        _hudSuppressedForTransition = false;
                        _hudGameplayReady           = true;
                        QuickPocketPlugin.Log.LogDebug(
                            $"[QP:HUDState] gen={_hudGeneration} allowed=true reason=FreshAvatarGameplayConfirmed streak={_runIsLevelTrueStreak}");
                    }
                }
                else
                {
                    // Any interruption, such as RunIsLevel turning false for one frame, restarts
                    // the count, so five consecutive qualifying frames are required.
                    _runIsLevelTrueStreak = 0;
                }
            }
            else if (!_cachedRunIsLevel)
            {
                // Lobby / menu / level transition: suppress the HUD again until gameplay is confirmed.
                _hudGameplayReady           = false;
                // Once the HUD is unlocked, a single frame with RunIsLevel false locks it again
                // and clears the animation flag. A new loading cycle is then needed before it
                // reappears.
                _hudSuppressedForTransition = true;
                _runIsLevelTrueStreak       = 0;
                _loadingAnimDone            = false;
                QuickPocketPlugin.Log.LogDebug(
                    $"[QP:HUDState] gen={_hudGeneration} allowed=false reason=RunIsLevelFalse");
            }

            // --- Tecla de pocket ---
            if (Input.GetKeyDown(QuickPocketPlugin.PocketKey.Value.MainKey))
                HandlePocketKey();
        }

        /// <summary>
        /// Multiplayer keys are ViewIDs resolved through PhotonView.Find. Single-player keys are
        /// instance IDs resolved through the local map. The Unity null check also treats a
        /// destroyed object as missing.
        /// </summary>
        private GameObject FindPocketedObject(int key)
        {
            if (SemiFunc.IsMultiplayer())
            {
                PhotonView pv = PhotonView.Find(key);
                if (pv == null) return null;
                return pv.gameObject;
            }
            else
            {
                if (!_singleplayerObjects.TryGetValue(key, out GameObject go) || go == null) return null;
                return go;
            }
        }

        // -------------------------------------------------------------------
        // Input
        // -------------------------------------------------------------------

        private void HandlePocketKey()
        {
            // Holding an object always means a pocket attempt, even when the pocket has items.
            // Only with empty hands does the key unpocket the newest item. Any exception from
            // either path is logged at debug level and swallowed, so one bad object does not break
            // Update.
            try
            {
                if (_isPocketing) return;

                if (_cooldownTimer > 0f)
                {
                    SetHudMessage("Aguarde...");
                    return;
                }

                if (SemiFunc.PhysGrabberLocalIsGrabbing())
                {
                    TryPocket();
                }
                else if (_localPocket.Count > 0)
                {
                    // With mouse button 0 still held the unpocket is refused. A press while not
                    // grabbing anything but holding the grab button would otherwise restore an
                    // item straight into the grab action.
                    if (Input.GetMouseButton(0))
                    {
                        SetHudMessage("Solte o botao de grab antes de retirar.");
                        return;
                    }

                    TryUnpocket();
                }
            }
            catch (Exception e)
            {
                QuickPocketPlugin.Log.LogDebug(
                    $"[QP:HandlePocketKey] excecao: {e.GetType().Name} — {e.Message}");
            }
        }

        // -------------------------------------------------------------------
        // Pocket (SP e MP x Client/MasterClient)
        // -------------------------------------------------------------------

        private void TryPocket()
        {
            // The flag blocks re-entry from another key press during this call. The finally block
            // always clears it and starts the cooldown, whatever return path is taken.
            _isPocketing = true;
            try
            {
                // A result of -1 means the multiplayer limit has not yet been read from the room
                // properties.
                int effectiveLimit = GetEffectiveLimit();
                if (effectiveLimit < 0)
                {
                    SetHudMessage("Sincronizando limite...");
                    QuickPocketPlugin.Log.LogInfo("[QuickPocket] Sincronizando limite — tente novamente.");
                    return;
                }

                // The count includes items the master hosts for this client, since those are also
                // listed in _localPocket. Example: limit 4 and four entries gives the full-pocket
                // message with 4/4.
                if (_localPocket.Count >= effectiveLimit)
                {
                    SetHudMessage($"Bolso cheio! ({_localPocket.Count}/{effectiveLimit})");
                    QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Bolso cheio ({_localPocket.Count}/{effectiveLimit}).");
                    return;
                }

                PhysGrabObject rawPgo = null;
                try { rawPgo = SemiFunc.PhysGrabberLocalGetGrabbedPhysGrabObject(); }
                catch (Exception e) {
                    QuickPocketPlugin.Log.LogDebug($"[QP:TryPocket] fallback=ExceptionCaught source=PhysGrabberLocal exception={e.GetType().Name}");
                    return;
                }
                if (rawPgo == null)
                {
                    QuickPocketPlugin.Log.LogDebug("[QuickPocket] PhysGrabObject nulo.");
                    return;
                }

                // The grabbed piece may be a child part. The highest PhysGrabObject in the
                // hierarchy is what is checked, snapshotted and hidden.
                PhysGrabObject pgo = ResolveRootPgo(rawPgo);
                if (pgo == null)
                {
                    QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Rejected: Item={rawPgo.gameObject.name} Reason=InvalidHeldObject");
                    return;
                }

                QuickPocketPlugin.Log.LogDebug($"[QP:TryPocket] heldRaw={rawPgo.gameObject.name} resolvedPgo={pgo.gameObject.name} actor={(!SemiFunc.IsMultiplayer() ? "SP" : PhotonNetwork.LocalPlayer.ActorNumber.ToString())} isMaster={SemiFunc.IsMasterClientOrSingleplayer()}");

                // Se PGO for inimigo e nao tiver ItemAttributes -> RejectInvalidHeldObject.
                if (RepoCompat.GetIsEnemy(pgo) && pgo.gameObject.GetComponent<ItemAttributes>() == null)
                {
                    QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Rejected: Item={pgo.gameObject.name} Reason=InvalidHeldObject");
                    return;
                }

                // On rejection only a HUD message is produced; nothing is hidden or recorded.
                EligibilityInfo info = EligibilityChecker.Evaluate(pgo);
                if (!info.Eligible)
                {
                    if (info.RejectReason == "TooLarge" && info.RejectedMaxDim > 0f)
                    {
                        float configMax = QuickPocketPlugin.MaxItemBoundsSize.Value;
                        // Worked example: configured maximum 1.0 and a rejected size of 1.5 gives
                        // a ratio of 1.5 for choosing the message. A non-positive configured
                        // maximum uses a fixed ratio of 2.
                        float sizeRatio = configMax > 0f ? info.RejectedMaxDim / configMax : 2f;
                        SetHudMessage(FunnyMessages.GetTooLargeMessage(sizeRatio));
                    }
                    else
                    {
                        // Reasons that are not in the switch map to an empty string, and then no
                        // HUD message is shown.
                        string msg = GetRejectHudMessage(info.RejectReason);
                        if (!string.IsNullOrEmpty(msg))
                            SetHudMessage(msg);
                    }
                    return;
                }

                // Duplicates are matched by ItemName against entries in _snapshots only. Items
                // hosted by the master for this client have no entry there, so they take no part
                // in this comparison.
                if (!QuickPocketPlugin.AllowDuplicates.Value)
                {
                    foreach (int pocketKey in _localPocket)
                    {
                        if (_snapshots.TryGetValue(pocketKey, out ComponentSnapshot s) && s.ItemName == info.ItemName)
                        {
                            SetHudMessage("Ja tem um desse no bolso.");
                            QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Rejected: Item={info.ItemName} Reason=DuplicateBlocked");
                            return;
                        }
                    }
                }

                // Identifica o PGO e obtém key de ownership
                PhotonView pv = pgo.gameObject.GetComponent<PhotonView>();

                if (SemiFunc.IsMultiplayer())
                {
                    if (pv == null)
                    {
                        QuickPocketPlugin.Log.LogInfo("[QuickPocket] Item sem PhotonView em multiplayer — nao pode ser sincronizado.");
                        return;
                    }

                    // The ownership policy is computed only for the debug log line. The decision
                    // below reads pv.IsMine and OwnershipTransfer directly.
                    string policy = pv.IsMine ? "IsMine" : pv.OwnershipTransfer == OwnershipOption.Takeover ? "Takeover" : "DirectFixed";
                    QuickPocketPlugin.Log.LogDebug($"[QP:TryPocket] pv={pv.ViewID} isMine={pv.IsMine} owner={pv.OwnerActorNr} ownershipTransfer={pv.OwnershipTransfer} policy={policy}");

                    // A non-master client never hides the item itself. It sends a request to the
                    // master, and the item enters _localPocket only when HandleClientPocketAck
                    // receives the matching nonce.
                    if (!SemiFunc.IsMasterClientOrSingleplayer())
                    {
                        // Cliente comum: envia request ao master client.
                        int viewID = pv.ViewID;
                        // Checked before the request is sent, so an item already in the pocket
                        // never produces a network request.
                        if (_localPocket.Contains(viewID))
                        {
                            QuickPocketPlugin.Log.LogInfo("[QuickPocket] Item ja esta no bolso.");
                            return;
                        }

                        if (HasPendingRequest(_pendingPocketAcks, viewID))
                        {
                            SetHudMessage("Aguarde...");
                            return;
                        }

                        // The nonce identifies this request in the ACK or deny reply. The payload
                        // carries the viewID, the nonce and the item name, which the host uses for
                        // logging.
                        int nonce = ++_nonce;
                        Hashtable data = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "item", info.ItemName } };
                        RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
                        PhotonNetwork.RaiseEvent(EV_REQUEST_POCKET, data, opts, SendOptions.SendReliable);

                        // Registered after RaiseEvent under the same nonce. A reply that arrives
                        // before the next Update still finds the entry, because Photon events are
                        // dispatched from the main loop.
                        TrackPending(_pendingPocketAcks, nonce, viewID, "Pocket");

                        SetHudMessage("Aguarde...");
                        QuickPocketPlugin.Log.LogInfo($"[QP:MP] request pocket actor={PhotonNetwork.LocalPlayer.ActorNumber} viewID={viewID} item={info.ItemName} nonce={nonce}");
                        // Retorna sem colocar no bolso local. Host processara e enviara ACK.
                        return;
                    }

                    // Master client: pegar ownership se for Takeover; DirectFixed ja eh meu.
                    if (!pv.IsMine && pv.OwnershipTransfer == OwnershipOption.Takeover)
                    {
                        // The master asks for ownership and continues straight away without
                        // waiting for the transfer. Items already owned, or with a fixed ownership
                        // policy, skip this request.
                        pv.RequestOwnership();
                        QuickPocketPlugin.Log.LogDebug($"[QuickPocket] RequestOwnership (Takeover) para {info.ItemName}");
                    }
                }

                // Key de slot: ViewID (MP) ou InstanceID (SP)
                int key = SemiFunc.IsMultiplayer() ? pv.ViewID : pgo.gameObject.GetInstanceID();

                // Registered before the reentrancy check. For an item already in the pocket this
                // only writes the same object under the same key again.
                if (!SemiFunc.IsMultiplayer())
                    _singleplayerObjects[key] = pgo.gameObject;

                // No reentrancia: item ja pocketado?
                if (_localPocket.Contains(key))
                {
                    QuickPocketPlugin.Log.LogInfo("[QuickPocket] Item ja esta no bolso.");
                    return;
                }

                // Snapshot
                int ownerActor = (pv != null) ? pv.OwnerActorNr : 0;
                // The snapshot must be taken before HidePocketedItemState changes the object,
                // because restoring later relies on the pre-hide state it captured.
                ComponentSnapshot snap = PocketOperations.SaveSnapshot(pgo, key, ownerActor);

                // Valida snapshot
                if (!PocketOperations.ValidateSnapshot(snap))
                {
                    QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Pocket cancelado: snapshot invalido para {info.ItemName}");
                    return;
                }

                if (!PocketOperations.HidePocketedItemState(
                        pgo.gameObject, key, ownerActor, HideMode.Local, "TryPocket", snap))
                {
                    QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Pocket cancelado: HideState falhou para {info.ItemName}");
                    return;
                }

                // The key and snapshot are recorded only after the hide succeeded. A failure at
                // any earlier step leaves the pocket unchanged.
                _localPocket.Add(key);
                _snapshots[key] = snap;

                SetHudMessage($"Guardado: {CleanItemName(info.ItemName)} ({_localPocket.Count}/{effectiveLimit})");
                // Publishes the new list to the room, so other clients hide the item through
                // ProcessRemotePocketUpdate. This does nothing in single player.
                PublishPocketedItems();
                QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Pocketado: {info.ItemName} ({_localPocket.Count}/{effectiveLimit})");
            }
            finally
            {
                // Runs on every path, including early returns. Even a rejected attempt therefore
                // starts the full cooldown.
                _isPocketing  = false;
                _cooldownTimer = QuickPocketPlugin.PocketCooldown.Value;
            }
        }

        // -------------------------------------------------------------------
        // Drop seguro (geometry-safe por ViewID)
        // -------------------------------------------------------------------

        /// <summary>
        /// Procura posicao segura para soltar um item retornado do bolso.
        /// Testa 12 direcoes a cada 30 graus, a 1.2m do player.
        /// Validacoes em cada candidato:
        ///   1 - Chao existe? (Raycast down 4m)
        ///   2 - Chao eh limpo? (normal.y >= 0.7 = superficie caminhavel)
        ///   3 - Chao eh estavel? (delta entre o chao do player e ground hit <= MaxFloorDelta)
        ///   4 - Esfera do item nao esta presa? (OverlapSphere com paredes/terrain)
        ///   5 - Ceiling baixo? (Raycast up <= 0.5m acima do item = ha teto)
        ///   6 - Caminho direto do player ate o item esta livre? (SphereCast)
        /// Camera forward projetado no plano horizontal = direcao para frente.
        /// Timer interno de 6s reseta DropCandidateIndex evitando flickering entre candidatos opostos.
        /// Retorna true se encontrou candidato valido.
        /// </summary>
        private bool TryFindSafeDropPosition(
            PlayerAvatar player,
            bool preferSide,
            out Vector3 position,
            out string failReason)
        {
            // Worked trace: player at the origin, camera facing +Z, normal order. Angle 0 gives a
            // ring point (0, 0.8, 1.2). If the ground ray hits a flat floor at y=0, the candidate
            // is (0, 0.2, 1.2). The sphere test is centred at y=0.30, the ceiling ray runs from
            // y=0.2 up 0.5 m, and the path test sweeps horizontally from the anchor to (0,
            // anchorY, 1.2).
            position   = Vector3.zero;
            failReason = null;

            // Reset index apos timeout de inatividade.
            if (Time.time - _dropCandidateResetT > DROP_RESET_SECS)
                _dropCandidateIndex = 0;

            // DefaultRaycastLayers covers all layers except Ignore Raycast, so every physics query
            // below sees the same set of layers.
            int mask = Physics.DefaultRaycastLayers;
            Vector3 playerPos = player.transform.position;

            // --- Camera forward ---
            PhysGrabObject held    = SemiFunc.PhysGrabberLocalGetGrabbedPhysGrabObject();
            GameObject grabbedGo   = held != null ? held.gameObject : null;
            Camera cam             = Camera.main;
            Vector3 forward;
            if (cam != null)
            {
                Vector3 camFwd = cam.transform.forward;
                Vector3 camFlat = new Vector3(camFwd.x, 0f, camFwd.z);
                // A camera pointing almost straight up or down leaves a tiny horizontal vector.
                // Below a squared length of 0.01 (a length of 0.1) the player's own forward is
                // used instead.
                forward = camFlat.sqrMagnitude > 0.01f ? camFlat.normalized : player.transform.forward;
            }
            else
            {
                forward = player.transform.forward;
            }
            // Anchor do teste de caminho (gate 6): perto da altura da cabeca do player.
            float dropAnchorY = cam != null
                ? (cam.transform.position.y - 0.6f)
                : playerPos.y + 0.7f;
            Vector3 pathAnchor = new Vector3(playerPos.x, dropAnchorY, playerPos.z);
            // The player's floor height is measured once, by casting 3 m down from 0.1 m above the
            // player's position. If nothing is hit, the player's own y is used, and every
            // candidate is compared against this value.
            float playerFloorY = Physics.Raycast(
                playerPos + Vector3.up * 0.1f, Vector3.down, out RaycastHit playerFloorHit,
                3f, mask, QueryTriggerInteraction.Ignore)
                ? playerFloorHit.point.y
                : playerPos.y;

            // Array de angulos para iterar: normal ou side
            float[] angles = preferSide ? DROP_ANGLES_SIDE : DROP_ANGLES_NORMAL;
            int n = angles.Length;

            for (int ai = 0; ai < n; ai++)
            {
                // Worked example: with _dropCandidateIndex 3 and 12 angles, the search tries table
                // entries 3, 4, ..., 11, 0, 1, 2. It starts after the previously chosen direction
                // and still covers every angle once.
                int ci = (_dropCandidateIndex + ai) % n;
                float ang = angles[ci];

                // Direcao baseada na frente da CAMERA, nao do personagem.
                Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * forward;

                // Ponto no anel em torno do player, partindo de 0.8m acima do player
                // e sondando pra baixo.
                Vector3 ringCenterFlat = new Vector3(playerPos.x + dir.x * DROP_SEARCH_RADIUS, playerPos.y + 0.8f, playerPos.z + dir.z * DROP_SEARCH_RADIUS);

                // --- GATE 1: Ground exists? (Raycast down de cima pra baixo) ---
                if (!Physics.Raycast(ringCenterFlat, Vector3.down, out RaycastHit groundHit, DROP_GROUND_CAST, mask, QueryTriggerInteraction.Ignore))
                {
                    QuickPocketPlugin.Log.LogDebug($"[QP:SafeDrop] ang={ang:F0} gate=GATE1 result=FAIL reason=NoFloor origin={ringCenterFlat:F2} castDist={DROP_GROUND_CAST:F1}");
                    continue;
                }
                // The hit point, normal and layer are logged for each passing candidate, which is
                // how the later gate failures can be matched to the surface found.
                QuickPocketPlugin.Log.LogDebug($"[QP:SafeDrop] ang={ang:F0} gate=GATE1 result=OK floor={groundHit.point:F2} normal.y={groundHit.normal.y:F2} layer={LayerMask.LayerToName(groundHit.collider.gameObject.layer)}");

                // --- GATE 1b: normal check ---
                // Limiar 0.7 rejeita encostas e paredes.
                if (groundHit.normal.y < 0.7f)
                {
                    QuickPocketPlugin.Log.LogDebug($"[QP:SafeDrop] ang={ang:F0} gate=GATE1b result=FAIL reason=TooSteep normal.y={groundHit.normal.y:F2}");
                    continue;
                }

                // --- GATE 2: Ground stability — delta between player floor and ground hit ---
                float floorDelta = Mathf.Abs(groundHit.point.y - playerFloorY);
                // Worked example: player floor at y=0 and a ground hit at y=-1.8 gives a delta of
                // 1.8, which is above 1.5, so a lower level or a pit is rejected. A step at y=0.4
                // passes.
                if (floorDelta > DROP_MAX_FLOOR_DELTA)
                {
                    QuickPocketPlugin.Log.LogDebug($"[QP:SafeDrop] ang={ang:F0} gate=GATE2 result=FAIL reason=FloorDelta={floorDelta:F2}");
                    continue;
                }

                // Ponto final do item: DROP_ITEM_HEIGHT acima do chao.
                Vector3 candidate = new Vector3(ringCenterFlat.x, groundHit.point.y + DROP_ITEM_HEIGHT, ringCenterFlat.z);

                // --- GATE 4: Esfera do item nao presa (OverlapSphere com paredes/teto) ---
                // Origem do teste: colado no chao (raio + epsilon acima da superficie),
                // pra barrar o item entrar apoiado em geometria vertical.
                Vector3 sphereTestCenter = new Vector3(candidate.x, groundHit.point.y + DROP_SPHERE_R + 0.02f, candidate.z);
                // The test sphere's bottom sits 0.02 m above the floor hit, so the floor surface
                // itself is not counted as an overlap. Walls and furniture near the base still
                // are.
                if (!IsDropSphereClear(sphereTestCenter, DROP_SPHERE_R, mask, player, grabbedGo, out string blockerName))
                {
                    QuickPocketPlugin.Log.LogDebug($"[QP:SafeDrop] ang={ang:F0} gate=GATE4 result=FAIL reason=SphereFull blocker={blockerName ?? "?"}");
                    continue;
                }

                // --- GATE 5: Ceiling check (raycast up 0.5m acima do item) ---
                // Bloqueia drop debaixo de bancada/mesa (teto baixo acima do item).
                if (Physics.Raycast(candidate, Vector3.up, DROP_CEILING_MIN, mask, QueryTriggerInteraction.Ignore))
                {
                    QuickPocketPlugin.Log.LogDebug($"[QP:SafeDrop] ang={ang:F0} gate=GATE5 result=FAIL reason=LowCeiling");
                    continue;
                }

                // --- GATE 6: Caminho direto do player ate a posicao do item (SphereCast) ---
                // Evita drop atravessar a propria parede/obstaculo entre player e item.
                Vector3 pathDir = new Vector3(candidate.x, pathAnchor.y, candidate.z) - pathAnchor;
                // The sweep runs level at the anchor height, from the player's column to above the
                // candidate, and checks for a wall between them. The distance check avoids
                // normalizing a near-zero vector.
                float pathDist = pathDir.magnitude;
                if (pathDist > 0.05f && Physics.SphereCast(pathAnchor, DROP_SPHERE_R, pathDir.normalized, out _, pathDist, mask, QueryTriggerInteraction.Ignore))
                {
                    QuickPocketPlugin.Log.LogDebug($"[QP:SafeDrop] ang={ang:F0} gate=GATE6 result=FAIL reason=WallBlocked");
                    continue;
                }

                // Todas as validacoes passaram
                _dropCandidateIndex   = (ci + 1) % n;
                _dropCandidateResetT  = Time.time;
                position              = candidate;
                QuickPocketPlugin.Log.LogInfo($"[QP:SafeDrop] ang={ang:F0} result=OK pos={candidate:F2}");
                return true;
            }

            // Reached only when all twelve angles failed. The caller shows this text on the HUD
            // and the item stays pocketed.
            failReason = "Sem espaco para soltar aqui.";
            QuickPocketPlugin.Log.LogInfo("[QuickPocket] Drop bloqueado: sem candidato valido.");
            return false;
        }

        /// <summary>
        /// Verifica se a esfera no ponto nao colide com geometria.
        /// Validacoes:
        ///   - Layer RoomVolume ignorada
        ///   - Excecao: colliders do proprio player ou do grabbed item ignorados
        ///   - Nome + layer do blocker retornados para debug
        /// </summary>
        private static bool IsDropSphereClear(
            Vector3 center,
            float radius,
            int mask,
            PlayerAvatar player,
            GameObject grabbedGo,
            out string blockerName)
        {
            // EnsureLayersInitialized must run before _layerRoomVolume is read, because the field
            // stays -1 until then.
            blockerName = null;
            EnsureLayersInitialized();

            // Returns the number of colliders written into the shared buffer, at most its length
            // of 32. Any further overlaps are not seen.
            int hitCount = Physics.OverlapSphereNonAlloc(
                center, radius, _overlapBuffer, mask, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                Collider c = _overlapBuffer[i];
                if (c == null) continue;

                GameObject go = c.gameObject;
                int layer = go.layer;

                // Ignora layer RoomVolume
                if (_layerRoomVolume >= 0 && layer == _layerRoomVolume)
                    continue;

                // Exclui colliders do proprio jogador
                if (player != null && c.transform.IsChildOf(player.transform))
                    continue;

                // Exclui colliders do grabbed item (caso jogador segure algo)
                if (grabbedGo != null && c.transform.IsChildOf(grabbedGo.transform))
                    continue;

                // Bloqueio encontrado: retorna False
                blockerName = $"{go.name} layer={LayerMask.LayerToName(layer)} path={BuildShortPath(c.transform)}";
                // The first collider that is not excluded decides the result. Its name, layer and
                // short path are returned for the debug log.
                return false;
            }

            // Sphere livre
            return true;
        }

        /// <summary>
        /// Builds "root/leaf", skipping any levels in between. For a collider with no parent it
        /// returns just its own name.
        /// </summary>
        private static string BuildShortPath(Transform t)
        {
            if (t == null) return "?";
            Transform root = t.root;
            if (root == t) return t.name;
            return $"{root.name}/{t.name}";
        }

        /// <summary>
        /// The flag is set before the layer lookup, so the lookup and its log line happen once per
        /// process, even if the layer does not exist.
        /// </summary>
        private static void EnsureLayersInitialized()
        {
            if (_layersInitialized) return;
            _layersInitialized = true;
            _layerRoomVolume = LayerMask.NameToLayer("RoomVolume");
            QuickPocketPlugin.Log.LogDebug($"[QuickPocket] Layers inicializadas: RoomVolume={_layerRoomVolume}");
        }

        /// <summary>
        /// Confirmacao pos-drop: confere que o item chegou perto do destino escolhido
        /// e do player. Se falhou, re-pocketa via ApplyHide.
        /// </summary>
        private IEnumerator ConfirmAndFinalizeDrop(GameObject go, ComponentSnapshot snap, int viewID, Vector3 chosenDropPos, Vector3 playerPosAtDrop, Vector3 originalPos)
        {
            // 0.3s: tempo pro item assentar apos o restore.
            yield return new WaitForSeconds(0.3f);

            // Cleared first, so the key becomes visible to enforcement and to TryUnpocket again
            // whatever the outcome below.
            _pendingRestore.Remove(viewID);

            // Unity reports a destroyed object as null. The key is then dropped from every local
            // map and the shorter list is published.
            if (go == null)
            {
                // Item foi destruido durante o wait (raro): remove do bolso.
                _localPocket.Remove(viewID);
                _snapshots.Remove(viewID);
                _singleplayerObjects.Remove(viewID);
                SetHudMessage("Drop falhou. Tente em outro lugar.");
                QuickPocketPlugin.Log.LogWarning($"[QuickPocket] Drop FALHOU: {snap.ItemName} destruido apos 0.3s.");
                PublishPocketedItems();
                yield break;
            }

            Vector3 finalPos = go.transform.position;
            float distChosen = Vector3.Distance(finalPos, chosenDropPos);
            float distPlayer = Vector3.Distance(finalPos, playerPosAtDrop);
            float deltaY = Mathf.Abs(finalPos.y - chosenDropPos.y);

            // Worked example: chosen point (0, 0.2, 1.2) and final position (0, 0.05, 1.5) give
            // distChosen ≈ 0.34, deltaY 0.15 and a player distance of about 1.5 when the player
            // stood at the origin. All three are within limits, so the result is OK.
            bool success = distChosen <= DROP_CONFIRM_MAX_DIST_CHOSEN
                        && distPlayer <= DROP_CONFIRM_MAX_DIST_PLAYER
                        && deltaY     <= DROP_CONFIRM_MAX_DELTA_Y;

            QuickPocketPlugin.Log.LogInfo(
                $"[QP:DropConfirm] item={snap.ItemName} viewID={viewID} " +
                $"original={originalPos:F2} chosen={chosenDropPos:F2} " +
                $"final={finalPos:F2} " +
                $"distChosen={distChosen:F2} distPlayer={distPlayer:F2} deltaY={deltaY:F2} " +
                $"result={(success ? "OK" : "FAIL")}");

            // On failure the object is hidden again with the same snapshot. Its key never left
            // _localPocket or _snapshots, so it simply stays pocketed and the published list is
            // unchanged.
            if (!success)
            {
                // Item escapou — re-aplica estado de bolso mantendo logico.
                PocketOperations.ApplyHide(go, snap);
                SetHudMessage("Drop falhou. Tente em outro lugar.");
                QuickPocketPlugin.Log.LogWarning(
                    $"[QuickPocket] Drop FALHOU: {snap.ItemName} moveu {distChosen:F2}m — re-pocketado.");
                yield break;
            }

            // Sucesso: re-ativado e na posicao correta.
            Rigidbody rb = go.GetComponent<Rigidbody>();
            Collider collider = go.GetComponentInChildren<Collider>();
            QuickPocketPlugin.Log.LogDebug(
                $"[QP:DropConfirm] item={snap.ItemName} result=OK " +
                $"layer={LayerMask.LayerToName(go.layer)} colliderEnabled={(collider != null ? collider.enabled.ToString() : "none")} " +
                $"detectCollisions={(rb != null ? rb.detectCollisions.ToString() : "none")} " +
                $"isKinematic={(rb != null ? rb.isKinematic.ToString() : "none")} useGravity={(rb != null ? rb.useGravity.ToString() : "none")}");

            // The key leaves the pocket only after the position check passed. The HUD count and
            // the published room property are updated afterwards.
            _localPocket.Remove(viewID);
            _snapshots.Remove(viewID);
            _singleplayerObjects.Remove(viewID);
            int limit = GetEffectiveLimit();
            int current = _localPocket.Count;
            SetHudMessage("Retirado: " + CleanItemName(snap.ItemName) + " (" + current + "/" + limit + ")");
            QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Drop confirmado: {snap.ItemName} ({current}/{limit})");
            PublishPocketedItems();
        }

        /// <summary>
        /// Sobe a hierarquia e retorna o PhysGrabObject mais alto encontrado
        /// (ou o proprio, se nao houver ancestral com PhysGrabObject).
        /// </summary>
        private static PhysGrabObject ResolveRootPgo(PhysGrabObject pgo)
        {
            // The loop climbs all the way to the scene root and keeps overwriting rootPgo. The
            // result is the highest ancestor with a PhysGrabObject, not the nearest one.
            if (pgo == null) return null;
            PhysGrabObject rootPgo = pgo;
            for (Transform t = pgo.transform.parent; t != null; t = t.parent)
            {
                PhysGrabObject parent = t.GetComponent<PhysGrabObject>();
                if (parent != null)
                    rootPgo = parent;
            }
            return rootPgo;
        }

        // -------------------------------------------------------------------
        // Unpocket (SP e MP x Client/MasterClient)
        // -------------------------------------------------------------------

        private void TryUnpocket()
        {
            // The caller reaches this only when _localPocket has at least one entry. The finally
            // block clears the flag and starts the cooldown on every path, as in TryPocket.
            _isPocketing = true;
            try
            {
                // The newest key is always the one unpocketed, so items come out in reverse order
                // of pocketing.
                int key = _localPocket[_localPocket.Count - 1];

                // Bloqueia unpocket do item aguardando confirmacao do drop.
                if (_pendingRestore.Contains(key))
                {
                    // Restauracao do drop anterior ainda pendente. Silencioso.
                    return;
                }

                // Item fisicamente sob custodia do host master client:
                // manda drop request 74; so remove do bolso no ack 75.
                if (_clientHostedItems.Contains(key))
                {
                    if (HasPendingRequest(_pendingDropAcks, key))
                    {
                        SetHudMessage("Aguarde...");
                        return;
                    }
                    int nonce = ++_nonce;
                    PlayerAvatar localAvatar = SemiFunc.PlayerAvatarLocal();
                    // Zero is sent when there is no local avatar. The host prefers the avatar
                    // position it finds itself and uses this value only as a fallback.
                    Vector3 clientPos = localAvatar != null ? localAvatar.transform.position : Vector3.zero;
                    Hashtable data = new Hashtable { { "vid", key }, { "nonce", nonce }, { "cpx", clientPos.x }, { "cpy", clientPos.y }, { "cpz", clientPos.z } };
                    RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
                    PhotonNetwork.RaiseEvent(EV_REQUEST_DROP, data, opts, SendOptions.SendReliable);
                    TrackPending(_pendingDropAcks, nonce, key, "Drop");
                    SetHudMessage("Aguarde...");
                    QuickPocketPlugin.Log.LogInfo($"[QP:MP] request drop actor={PhotonNetwork.LocalPlayer.ActorNumber} viewID={key} nonce={nonce} clientPos={clientPos:F2}");
                    return;
                }

                // Resolve o GameObject do ultimo slot.
                GameObject pocketedGo = FindPocketedObject(key);
                // A missing object is removed from the end of the list and the change is
                // published. This press then does nothing else, so the next press tries the next
                // item.
                if (pocketedGo == null)
                {
                    QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Item (key={key}) nao encontrado — removido do bolso.");
                    _localPocket.RemoveAt(_localPocket.Count - 1);
                    _snapshots.Remove(key);
                    _singleplayerObjects.Remove(key);
                    PublishPocketedItems();
                    return;
                }

                // Without a snapshot there is no state to restore, so the key is dropped instead
                // of left stuck at the top of the stack.
                if (!_snapshots.TryGetValue(key, out ComponentSnapshot snap))
                {
                    QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Snapshot ausente para key={key} — removido.");
                    _localPocket.RemoveAt(_localPocket.Count - 1);
                    _singleplayerObjects.Remove(key);
                    PublishPocketedItems();
                    return;
                }

                PlayerAvatar player = SemiFunc.PlayerAvatarLocal();

                // With AutoDropIfHandsFull enabled, a press while holding something continues. The
                // side-first angle order is then chosen, which keeps the item away from what is
                // held in front.
                bool wasHolding = SemiFunc.PhysGrabberLocalIsGrabbing();
                if (wasHolding && !QuickPocketPlugin.AutoDropIfHandsFull.Value)
                {
                    QuickPocketPlugin.Log.LogInfo("[QuickPocket] Solte o que esta segurando antes de retirar do bolso.");
                    return;
                }

                // Geometry-safe: procura posicao ao redor do player (12 direcoes a cada 30°).
                // Valida chao (plano + estavel) + espaco livre (esfera + ceiling + path-block).
                if (!TryFindSafeDropPosition(player, wasHolding, out Vector3 dropPos, out string failReason))
                {
                    SetHudMessage(failReason ?? "Sem espaco para soltar aqui.");
                    return;
                }

                if (wasHolding)
                    QuickPocketPlugin.Log.LogInfo("[QuickPocket] Maos ocupadas — item dropado proximo.");

                // Posicao do item antes do restore — referencia para
                // medir quanto o item se moveu ate a confirmacao do drop.
                Vector3 originalPos = pocketedGo.transform.position;
                // Both positions are captured before RestoreSnapshot moves the object.
                // ConfirmAndFinalizeDrop measures against the player position and logs the
                // original position.
                Vector3 playerPosAtDrop = player != null ? player.transform.position : Vector3.zero;

                // Restores the saved state with the chosen drop point. Only
                // ConfirmAndFinalizeDrop, 0.3 s later, decides whether the key leaves the pocket.
                PocketOperations.RestoreSnapshot(pocketedGo, snap, dropPos);

                // Log de validacao: posicao do objeto pos-Restore.
                Rigidbody rbAfter = pocketedGo.GetComponent<Rigidbody>();
                QuickPocketPlugin.Log.LogInfo($"[QP:Restore] item={snap.ItemName} key={key} original={originalPos:F2} target={dropPos:F2} afterTransform={pocketedGo.transform.position:F2} afterRb={(rbAfter != null ? rbAfter.position.ToString("F2") : "no-rb")}");

                // Marca pending logo depois do Restore.
                _pendingRestore.Add(key);

                // Confirmacao pos-drop: coroutine verifica se o item chegou perto
                // de (a) destino escolhido, (b) player. Se falhou, re-pocketa.
                StartCoroutine(ConfirmAndFinalizeDrop(pocketedGo, snap, key, dropPos, playerPosAtDrop, originalPos));
            }
            finally
            {
                // Runs on every path, including the request and pending-restore returns. Any
                // unpocket attempt therefore starts the cooldown.
                _isPocketing   = false;
                _cooldownTimer = QuickPocketPlugin.PocketCooldown.Value;
            }
        }

        // -------------------------------------------------------------------
        // Enforcement periodico — sem travamento
        // -------------------------------------------------------------------

        private void EnforcePocketState()
        {
            // Iterates backwards because entries may be removed with RemoveAt(i); walking forwards
            // would skip the element after each removal.
            for (int i = _localPocket.Count - 1; i >= 0; i--)
            {
                int key = _localPocket[i];
                // A key waiting on ConfirmAndFinalizeDrop has been restored on purpose. Hiding it
                // here would undo the drop before it is confirmed.
                if (_pendingRestore.Contains(key)) continue;

                GameObject go = FindPocketedObject(key);
                if (go == null)
                {
                    // Item destruido — marca mapMarker como inativo antes de limpar snapshot.
                    if (_snapshots.TryGetValue(key, out ComponentSnapshot destroyedSnap))
                    {
                        // Destroyed items still have a snapshot, which holds the map marker
                        // references. The marker is hidden through its renderer, or by
                        // deactivating its object when no renderer was captured.
                        if (destroyedSnap.MapValuableSpriteRenderer != null)
                        {
                            destroyedSnap.MapValuableSpriteRenderer.enabled = false;
                            QuickPocketPlugin.Log.LogDebug($"[QP:MapMarker] item destroyed, marker hidden item={destroyedSnap.ItemName}");
                        }
                        else if (destroyedSnap.MapValuableMarker != null &&
                                 destroyedSnap.MapValuableMarker.gameObject != null)
                        {
                            destroyedSnap.MapValuableMarker.gameObject.SetActive(false);
                            QuickPocketPlugin.Log.LogDebug($"[QP:MapMarker] item destroyed, marker hidden (SetActive fallback) item={destroyedSnap.ItemName}");
                        }
                    }

                    _localPocket.RemoveAt(i);
                    _snapshots.Remove(key);
                    _singleplayerObjects.Remove(key);
                    // Publishes once for each removed key. If several items vanish in one pass,
                    // several property updates are sent.
                    PublishPocketedItems();
                    continue;
                }

                // Itens em custodia do MasterClient: reenforca estado pocketed sem restaurar em erro.
                if (_clientHostedItems.Contains(key))
                {
                    // The snapshot is normally cached by HideRemoteItem when the ACK arrives. If
                    // it is missing, one is taken from the object's present state and kept for
                    // later passes.
                    if (!_remoteSnapshots.TryGetValue(key, out ComponentSnapshot cachedSnap))
                    {
                        int actor = SemiFunc.IsMultiplayer() ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
                        cachedSnap = SaveLocalSnapshotFor(go, key, actor);
                        if (cachedSnap != null) _remoteSnapshots[key] = cachedSnap;
                    }
                    if (cachedSnap != null && !PocketOperations.IsPocketStateConsistent(go, cachedSnap))
                    {
                        QuickPocketPlugin.Log.LogDebug($"[QP:EnforceState] viewID={key} fixed=ClientHosted reason=OwnerAck");
                        int actor = SemiFunc.IsMultiplayer() ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
                        PocketOperations.HidePocketedItemState(go, key, actor, HideMode.OwnerAck, "EnforceClientHosted", cachedSnap);
                    }
                    continue;
                }

                // Normal local enforcement
                if (_snapshots.TryGetValue(key, out ComponentSnapshot snap))
                {
                    if (!PocketOperations.IsPocketStateConsistent(go, snap))
                    {
                        QuickPocketPlugin.Log.LogDebug($"[QP:EnforceState] viewID={key} fixed=Local reason=SnapshotInconsistent");
                        // Re-hides with the snapshot and owner actor recorded at pocket time. The
                        // item stays pocketed instead of being restored.
                        PocketOperations.HidePocketedItemState(go, key, snap.ActorNumber, HideMode.Local, "EnforceLocal", snap);
                    }
                }
            }

            // Runs after the local pass. The hosted pass returns at once on non-master clients,
            // and the remote pass covers items other players have pocketed.
            EnforceHostedPocketState();
            EnforceRemotePocketState();
        }

        /// <summary>
        /// MasterClient: verifies that items hosted for remote players remain in pocketed state
        /// and re-hides them if they deviate.
        /// </summary>
        private void EnforceHostedPocketState()
        {
            // Items hosted for actors whose view or snapshot is missing are skipped, not removed.
            // Removal happens only through a drop request, a property diff or the player leaving.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            foreach (KeyValuePair<int, List<(int viewID, ComponentSnapshot snap)>> kvp in _hostedPockets)
            {
                int actor = kvp.Key;
                List<(int viewID, ComponentSnapshot snap)> items = kvp.Value;
                for (int k = items.Count - 1; k >= 0; k--)
                {
                    int vid = items[k].viewID;
                    ComponentSnapshot snap = items[k].snap;
                    PhotonView pv = PhotonView.Find(vid);
                    if (pv == null || pv.gameObject == null || snap == null) continue;
                    if (!PocketOperations.IsPocketStateConsistent(pv.gameObject, snap))
                    {
                        QuickPocketPlugin.Log.LogDebug($"[QP:EnforceState] viewID={vid} fixed=HostHosted actor={actor}");
                        PocketOperations.HidePocketedItemState(pv.gameObject, vid, actor, HideMode.HostHosted, "EnforceHosted", snap);
                    }
                }
            }
        }

        /// <summary>
        /// Items pocketed by other remote players remain hidden: re-hides them with the
        /// cached snapshot when their state deviates.
        /// </summary>
        private void EnforceRemotePocketState()
        {
            // Only viewIDs with a cached snapshot in _remoteSnapshots are checked. An item hidden
            // without a valid snapshot is never re-hidden here.
            foreach (KeyValuePair<int, List<int>> kvp in _remoteHides)
            {
                int actor = kvp.Key;
                List<int> viewIDs = kvp.Value;
                for (int i = 0; i < viewIDs.Count; i++)
                {
                    int vid = viewIDs[i];
                    ComponentSnapshot snap;
                    if (_remoteSnapshots.TryGetValue(vid, out snap))
                    {
                        PhotonView pv = PhotonView.Find(vid);
                        if (pv == null || pv.gameObject == null) continue;
                        if (!PocketOperations.IsPocketStateConsistent(pv.gameObject, snap))
                        {
                            QuickPocketPlugin.Log.LogDebug($"[QP:EnforceState] viewID={vid} fixed=Remote actor={actor}");
                            PocketOperations.HidePocketedItemState(pv.gameObject, vid, actor, HideMode.Remote, "EnforceRemote", snap);
                        }
                    }
                }
            }
        }

        // Wrappers legados.
        private void HideRemoteItem(int viewID, GameObject go) { HideRemoteItem(viewID, go, 0, HideMode.Remote, "LegacyRemoteHide"); }
        private void RestoreWithSafeDefaults(GameObject go, Vector3 position) { PocketOperations.RestorePocketedItemState(go, 0, 0, RestoreMode.SafeDefaults, position, "RestoreWithSafeDefaults", null); }
        /// <summary>
        /// Falls back to viewID 0 when the object is null or has no PhotonView, and then looks up
        /// the snapshot cache under that key.
        /// </summary>
        private void RestoreRemoteVisuals(GameObject go)
        {
            int vid = 0;
            if (go != null) { PhotonView pv = go.GetComponent<PhotonView>(); if (pv != null) vid = pv.ViewID; }
            RestoreRemoteItem(vid, go, 0, RestoreMode.Remote, null, "RestoreRemoteVisuals");
        }

        // -------------------------------------------------------------------
        // Processa mudanca de Room Properties de outro cliente
        // -------------------------------------------------------------------
        private void ProcessRemotePocketUpdate(int actorNumber, int[] newViewIDs)
        {
            // Worked example: the old list {10, 11} and the new list {11, 12}. Item 12 is hidden,
            // or queued for late join if its view is not found yet. Item 10 is restored, and item
            // 11 is left alone.
            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();
            _remoteHides.TryGetValue(actorNumber, out List<int> oldList);
            // The master diffs against the items it hosts for this actor instead.
            if (isHost)
                oldList = _hostedPockets.TryGetValue(actorNumber, out List<(int viewID, ComponentSnapshot snap)> hostedList) ? hostedList.ConvertAll(e => e.viewID) : null;
            // A missing property value (null) becomes an empty list. An actor whose key was
            // removed therefore has every old item restored.
            oldList = oldList ?? new List<int>();
            List<int> newList = newViewIDs != null ? new List<int>(newViewIDs) : new List<int>();
            HashSet<int> oldSet = new HashSet<int>(oldList);
            HashSet<int> newSet = new HashSet<int>(newList);
            foreach (int viewID in newSet)
            {
                if (!oldSet.Contains(viewID))
                {
                    PhotonView pv = PhotonView.Find(viewID);
                    if (pv != null)
                    {
                        if (isHost)
                        {
                            // Because oldSet is exactly this actor's hosted list,
                            // FindHostedSnapshot finds nothing for a new id. A snapshot is then
                            // taken from the object's present state before it is hidden as
                            // host-hosted.
                            ComponentSnapshot snap = FindHostedSnapshot(actorNumber, viewID);
                            if (snap == null)
                                snap = SaveLocalSnapshotFor(pv.gameObject, viewID, actorNumber);
                            PocketOperations.HidePocketedItemState(pv.gameObject, viewID, actorNumber, HideMode.HostHosted, "RoomPropertiesHostAdd", snap);
                        }
                        else
                            HideRemoteItem(viewID, pv.gameObject, actorNumber, HideMode.Remote, "RoomProperties");
                    }
                    else
                    {
                        // A pending hide is also set up when the view is missing on the master.
                        // The later retry in ProcessPendingLateJoin uses HideMode.LateJoin.
                        _pendingLateJoin[viewID] = Time.time + LATE_JOIN_TIMEOUT;
                        _pendingLateJoinActors[viewID] = actorNumber;
                        QuickPocketPlugin.Log.LogDebug($"[QP] LateJoin: ViewID={viewID} pendente.");
                    }
                }
            }
            foreach (int viewID in oldSet)
            {
                if (!newSet.Contains(viewID))
                {
                    // Any queued late-join hide for this id is cancelled first, so an item that
                    // was pocketed and then dropped before its view appeared is not hidden later.
                    _pendingLateJoin.Remove(viewID);
                    _pendingLateJoinActors.Remove(viewID);
                    if (!isHost)
                    {
                        PhotonView pv = PhotonView.Find(viewID);
                        if (pv != null)
                            RestoreRemoteItem(viewID, pv.gameObject, actorNumber, RestoreMode.Remote, null, "RoomProperties");
                    }
                    else
                    {
                        // Master side: an item the actor no longer lists (death or level change
                        // without a drop) is restored where it is and leaves hostedPockets.
                        PhotonView pv = PhotonView.Find(viewID);
                        if (pv != null)
                            PocketOperations.RestorePocketedItemState(pv.gameObject, viewID, actorNumber, RestoreMode.HostHosted, null, "RoomProperties", FindHostedSnapshot(actorNumber, viewID));
                        // On the master oldSet came from _hostedPockets[actorNumber], so the entry
                        // is present whenever this branch runs. The actor's key is removed once
                        // its list becomes empty.
                        _hostedPockets[actorNumber].RemoveAll(e => e.viewID == viewID);
                        if (_hostedPockets[actorNumber].Count == 0)
                            _hostedPockets.Remove(actorNumber);
                    }
                }
            }
            if (!isHost)
            {
                // Only non-master clients store the new list. An empty list removes the actor's
                // entry instead of leaving an empty one behind.
                if (newList.Count > 0) _remoteHides[actorNumber] = newList;
                else _remoteHides.Remove(actorNumber);
            }
            // Master side: nothing else — hostedPockets is the single source of truth.
        }

        // -------------------------------------------------------------------
        // LateJoin — processa pending hides de PhotonViews ainda nao instanciados
        // -------------------------------------------------------------------

        private void ProcessPendingLateJoin()
        {
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<int> toRemove = new List<int>();

            foreach (KeyValuePair<int, float> kvp in _pendingLateJoin)
            {
                if (Time.time > kvp.Value)
                {
                    QuickPocketPlugin.Log.LogDebug($"[QP] LateJoin: timeout para ViewID={kvp.Key} — desistindo.");
                    toRemove.Add(kvp.Key);
                    continue;
                }

                PhotonView pv = PhotonView.Find(kvp.Key);
                if (pv != null)
                {
                    // Actor 0 is used if the actor map somehow lacks the key; the hide still runs.
                    int actorNumber = _pendingLateJoinActors.TryGetValue(kvp.Key, out int actor) ? actor : 0;
                    HideRemoteItem(kvp.Key, pv.gameObject, actorNumber, HideMode.LateJoin, "LateJoin");
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (int key in toRemove)
            {
                _pendingLateJoin.Remove(key);
                _pendingLateJoinActors.Remove(key);
            }
        }

        private void ProcessLateJoin()
        {
            // The flag is set before any work, so a second call, from Start or OnJoinedRoom,
            // returns even if this one stops at the InRoom check.
            if (_lateJoinProcessed) return;
            _lateJoinProcessed = true;

            // Read first, so the limit is cached before any pocket attempt. Without both host
            // properties, _limitSynced stays false and pocketing waits.
            ReadHostLimit();

            if (!PhotonNetwork.InRoom)
                return;
            int localActor = PhotonNetwork.LocalPlayer.ActorNumber;
            Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
            foreach (object key in props.Keys)
            {
                string keyStr = key as string;
                // Worked example: the key "QP_7" passes the prefix test and parses to actor 7. The
                // two host keys are excluded by exact name before the parse, and "QP_x" fails the
                // parse and is skipped.
                if (keyStr == null || keyStr == PROP_HOST_MAX_SLOTS || keyStr == PROP_USE_HOST_LIMIT) continue;
                if (!keyStr.StartsWith("QP_")) continue;

                if (!int.TryParse(keyStr.Substring(3), out int actorNumber)) continue;
                if (actorNumber == localActor) continue;

                // Values that are not an int[] become null through the as cast and are skipped, as
                // are empty arrays, so a late joiner hides only listed items.
                int[] viewIDs = props[key] as int[];
                if (viewIDs == null || viewIDs.Length == 0) continue;

                ProcessRemotePocketUpdate(actorNumber, viewIDs);
                QuickPocketPlugin.Log.LogDebug($"[QP] LateJoin: actor={actorNumber} tem {viewIDs.Length} item(s) pocketado(s).");
            }
        }

        // -------------------------------------------------------------------
        // Publish Room Properties (SP: no-op total)
        // -------------------------------------------------------------------

        private string PropKeyForActor(int actor)
        {
            // Example: actor 3 gives "QP_3". The property scanners invert this by parsing the text
            // after the prefix.
            return "QP_" + actor;
        }

        /// <summary>
        /// Does nothing in single player, outside a room, or when syncing is switched off.
        /// Otherwise the whole current list overwrites this actor's property, including viewIDs the
        /// master hosts for this client.
        /// </summary>
        private void PublishPocketedItems()
        {
            if (!SemiFunc.IsMultiplayer()) return;
            if (!PhotonNetwork.InRoom) return;
            if (!QuickPocketPlugin.SyncPocketState.Value) return;

            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            Hashtable props = new Hashtable { { PropKeyForActor(actor), _localPocket.ToArray() } };
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        // -------------------------------------------------------------------
        // Limite efetivo (local ou do host)
        // -------------------------------------------------------------------

        internal int GetEffectiveLimit()
        {
            // Single player reads the local config directly, clamped to 1..8: a setting of 12
            // gives 8 and a setting of 0 gives 1. Multiplayer returns -1 until ReadHostLimit has
            // succeeded.
            if (!SemiFunc.IsMultiplayer())
                return Mathf.Clamp(QuickPocketPlugin.MaxPocketSlots.Value, 1, 8);
            if (!_limitSynced)
                return -1;
            return _cachedEffectiveLimit;
        }

        private void ReadHostLimit()
        {
            if (!PhotonNetwork.InRoom) return;
            Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
            // Both host properties must be present, and the casts assume the host wrote a bool and
            // an int. Example: the host enables its limit with 10 slots and the local
            // UseHostPocketLimit is on, so the limit becomes 8. If either flag is off, the local
            // MaxPocketSlots, clamped, is used.
            if (props.TryGetValue(PROP_USE_HOST_LIMIT, out object useHostObj) &&
                props.TryGetValue(PROP_HOST_MAX_SLOTS, out object hostMaxObj))
            {
                bool useHost = (bool)useHostObj;
                int hostMax = (int)hostMaxObj;
                if (useHost && QuickPocketPlugin.UseHostPocketLimit.Value)
                    _cachedEffectiveLimit = Mathf.Clamp(hostMax, 1, 8);
                else
                    _cachedEffectiveLimit = Mathf.Clamp(QuickPocketPlugin.MaxPocketSlots.Value, 1, 8);
                _limitSynced = true;
                QuickPocketPlugin.Log.LogDebug($"[QuickPocket] Limite efetivo: {_cachedEffectiveLimit} (hostMax={hostMax} useHost={useHost})");
                return;
            }
            // Either property missing marks the limit as unsynced. TryPocket then answers with the
            // sync message until OnRoomPropertiesUpdate brings both values.
            _limitSynced = false;
            QuickPocketPlugin.Log.LogDebug("[QuickPocket] Room Properties QP_Host* ainda nao disponiveis.");
        }

        private Vector3 GetSafeDropPosition()
        {
            // Uses the local avatar, so on the master, items restored for a departed player appear
            // 0.5 m above the master's own avatar. With no avatar the fixed point (0, 2, 0) is
            // used.
            PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
            if (player != null)
                return player.transform.position + Vector3.up * 0.5f;
            return new Vector3(0f, 2f, 0f);
        }

        // -------------------------------------------------------------------
        // Clear state
        // -------------------------------------------------------------------

        private void ClearLocalPocket(bool publishToRoom)
        {
            // Publishes an empty int array, not null. The key stays in the room with no items, and
            // other clients' diffs restore everything previously listed.
            if (publishToRoom && SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                int actor = PhotonNetwork.LocalPlayer.ActorNumber;
                Hashtable props = new Hashtable { { PropKeyForActor(actor), new int[0] } };
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }
            // Drops cached snapshots for this client's own keys, including those of master-hosted
            // items, before the list itself is cleared.
            foreach (int key in _localPocket)
                _remoteSnapshots.Remove(key);
            // The drop requests that death and level change just sent stay pending, so the
            // master's ACK still restores this client's copy of each item.
            ClearPendingRequests("ClearLocalPocket", hudReset: true, keepDropRequests: true);
            // Every local structure and the cooldown are reset. Remote and hosted state is kept,
            // since other players' pockets are not affected by this player's death or level
            // change.
            _localPocket.Clear();
            _snapshots.Clear();
            _singleplayerObjects.Clear();
            _pendingRestore.Clear();
            _clientHostedItems.Clear();
            _isPocketing   = false;
            _cooldownTimer = 0f;
            EligibilityChecker.ClearCache();
        }

        private void ClearAllState()
        {
            // Unlike ClearLocalPocket, this also forgets other players' hides, hosted items,
            // late-join queues, the host limit and the nonce counter. It also starts a new HUD
            // generation.
            _localPocket.Clear();
            _snapshots.Clear();
            _singleplayerObjects.Clear();
            _pendingRestore.Clear();
            _remoteHides.Clear();
            _pendingLateJoin.Clear();
            _pendingLateJoinActors.Clear();
            _hostedPockets.Clear();
            _clientHostedItems.Clear();
            _remoteSnapshots.Clear();
            ClearPendingRequests("ClearAllState", hudReset: true);
            _nonce = 0;
            _isPocketing   = false;
            _cooldownTimer = 0f;
            _limitSynced = false;
            _cachedEffectiveLimit = -1;
            _lateJoinProcessed = false;
            _hudGeneration++;
            _managerGeneration = _hudGeneration;
            _hudGameplayReady              = false;
            _hudSuppressedForTransition    = true;
            _runIsLevelTrueStreak          = 0;
            _loadingAnimDone               = false;
            _loadingUIWasSeen              = false;
            EligibilityChecker.ClearCache();
            QuickPocketPlugin.Log.LogDebug($"[QuickPocket] Estado limpo. gen={_hudGeneration} _hudGameplayReady=false _hudSuppressedForTransition=true");
        }

        // -------------------------------------------------------------------
        // Lifecycle resets
        // -------------------------------------------------------------------

        internal void HandleDeath(Vector3 deathPos)
        {
            // With nothing pocketed only the eligibility cache is reset. No property update is
            // sent.
            if (_localPocket.Count == 0)
            {
                EligibilityChecker.ClearCache();
                return;
            }

            if (QuickPocketPlugin.DropOnDeath.Value)
            {
                Vector3 dropPos = deathPos + Vector3.up * 0.5f;
                // Death drops restore local items at once, 0.5 m above the death point.
                // Client-hosted items only send a request, which stays pending when the local
                // pocket is cleared right after, so the master's ACK restores them here.
                foreach (int key in _localPocket)
                {
                    // Client-hosted item: o drop precisa vir pelo master via EV_REQUEST_DROP.
                    if (_clientHostedItems.Contains(key))
                    {
                        // Outside a room no request can be sent. The key is still cleared by
                        // ClearLocalPocket below.
                        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
                            SendHostedDropRequest(key, deathPos, "Death", trackPending: true);
                    }
                    else
                    {
                        GameObject go = FindPocketedObject(key);
                        // Local items are restored with their saved state at the one position 0.5
                        // m above the death point. Items whose object or snapshot is gone are
                        // skipped.
                        if (go != null && _snapshots.TryGetValue(key, out ComponentSnapshot snap))
                            PocketOperations.RestoreSnapshot(go, snap, dropPos);
                    }
                }
                QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Morte: {_localPocket.Count} item(s) dropado(s).");
            }
            else
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Morte: estado limpo (DropOnDeath=false — itens restaurados pelos outros clientes).");
            }
            // Both branches end here. The pocket is emptied and an empty list is published, so
            // other clients' diffs see every key removed.
            ClearLocalPocket(true);
        }

        /// <summary>
        /// Unlike OnSceneLoaded, this only resets the HUD when it is currently unlocked. The pocket
        /// handling below runs in every case.
        /// </summary>
        internal void HandleLevelChange()
        {
            // Guard: the HUD reset is skipped if the transition was already handled this cycle.
            // The pocket is still dropped or cleared below.
            if (!_hudSuppressedForTransition)
            {
                _hudGeneration++;
                _managerGeneration          = _hudGeneration;
                _hudGameplayReady           = false;
                _hudSuppressedForTransition = true;
                _runIsLevelTrueStreak       = 0;
                _loadingAnimDone            = false;
                _loadingUIWasSeen           = false;
                QuickPocketPlugin.Log.LogDebug($"[QP:HUDState] gen={_hudGeneration} allowed=false reason=LevelChangeStart");
            }
            if (_localPocket.Count == 0)
            {
                EligibilityChecker.ClearCache();
                return;
            }

            SetHudMessage("Voce ainda tem itens no bolso!");
            QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Fase mudando com {_localPocket.Count} item(s) no bolso.");
            if (QuickPocketPlugin.DropOnLevelChange.Value)
            {
                // One position serves every item: 0.5 m above the local avatar, or the fixed
                // fallback point.
                Vector3 dropPos = GetSafeDropPosition();
                foreach (int key in _localPocket)
                {
                    // Item hosted no master client — envia drop request; o master restaura.
                    if (_clientHostedItems.Contains(key))
                    {
                        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
                            SendHostedDropRequest(key, dropPos, "LevelChange", trackPending: true);
                    }
                    else
                    {
                        GameObject go = FindPocketedObject(key);
                        if (go != null && _snapshots.TryGetValue(key, out ComponentSnapshot snap))
                            PocketOperations.RestoreSnapshot(go, snap, dropPos);
                    }
                }
                QuickPocketPlugin.Log.LogInfo($"[QuickPocket] Fase mudou: {_localPocket.Count} item(s) dropado(s).");
            }
            else
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Fase mudou: estado limpo (DropOnLevelChange=false).");
            }
            // Clears and publishes an empty list whether or not items were dropped, so no key
            // survives into the next level.
            ClearLocalPocket(true);
        }

        internal void HandleMainMenu()
        {
            QuickPocketPlugin.Log.LogDebug("[QuickPocket] Retorno ao menu — limpando estado.");
            // Returning to the menu resets everything, including remote and hosted state and the
            // HUD generation.
            ClearAllState();
        }

        // -------------------------------------------------------------------
        // HUD inline via OnGUI
        // -------------------------------------------------------------------

        private bool ShouldRenderHud()
        {
            // Every check must pass. Any failing condition hides both the counter and any action
            // message for that GUI pass.
            if (!QuickPocketPlugin.ShowPocketHUD.Value)                         return false;
            if (!_hasLocalPocketManager)                                         return false;
            // Stale-instance guard.
            if (_managerGeneration != _hudGeneration)                            return false;
            if (_hudSuppressedForTransition)                                     return false;
            // HUD unlocks only after HUD_STABLE_FRAMES consecutive RunIsLevel()==true frames.
            if (!_hudGameplayReady)                                              return false;
            // Defense-in-depth: ensure the run is currently a level run.
            if (!_cachedRunIsLevel)                                              return false;
            // HUD hidden while LoadingUI is active or its animation has not completed.
            if (_cachedIsLoading)                                                return false;
            if (!_loadingAnimDone)                                               return false;
            if (SemiFunc.PlayerAvatarLocal() == null)                            return false;
            return true;
        }

        // Reads LoadingUI.levelAnimationCompleted (private) through reflection cached once;
        // loading is considered active while that field is false.
        private static bool IsLoadingActive()
        {
            // Returns false, meaning not loading, when there is no LoadingUI instance, when the
            // field cannot be found by reflection, or when reading it throws.
            try
            {
                LoadingUI ui = LoadingUI.instance;
                if (ui == null) return false;
                if (_loadingUIAnimCompleted == null)
                    _loadingUIAnimCompleted = AccessTools.Field(typeof(LoadingUI), "levelAnimationCompleted");
                if (_loadingUIAnimCompleted == null) return false;
                return !(bool)_loadingUIAnimCompleted.GetValue(ui);
            }
            catch { return false; }
        }

        // Called when loading starts: suppresses the HUD right away.
        internal static void OnLoadingStarted()
        {
            // Static so it can be called without a reference. It acts on the current Instance and
            // returns if the HUD is already suppressed, so repeated loading starts do not reset
            // the timing twice.
            PocketManager mgr = PocketManager.Instance;
            if (mgr == null) return;
            if (mgr._hudSuppressedForTransition) return; // already suppressed, no-op
            mgr._hudGameplayReady          = false;
            mgr._hudSuppressedForTransition = true;
            mgr._runIsLevelTrueStreak       = 0;
            mgr._loadingAnimDone            = false;
            mgr._loadingUIWasSeen           = false;
            QuickPocketPlugin.Log.LogDebug($"[QP:HUDState] gen={_hudGeneration} allowed=false reason=StartLoading");
        }

        // Signal that the level loading animation has finished. Sets the animDone clock
        // used by the min-wait and by ShouldRenderHud.
        internal void OnLoadingAnimationComplete()
        {
            // The same two guards as Update, so a signal reaching a stale instance does not start
            // the wait on the wrong manager.
            if (this != Instance) return;
            if (_managerGeneration != _hudGeneration) return;
            _loadingAnimDone     = true;
            _loadingAnimDoneTime = Time.time;
            QuickPocketPlugin.Log.LogDebug(
                $"[QP:HUDState] gen={_hudGeneration} loadingAnimDone=true reason=LevelAnimationComplete animDoneTime={_loadingAnimDoneTime:F1}");
        }

        // Cached reflection for SemiFunc.RunIsLevel. Resolved once on first call;
        // null permanently when the method is absent.
        private static bool TrySemiRunIsLevel()
        {
            // RunIsLevel is invoked as a static method with no arguments. If it is absent or
            // throws, the result is false, which keeps the HUD locked and makes the host answer
            // pocket requests with "LevelChanging".
            if (!_runIsLevelChecked)
            {
                _runIsLevelChecked = true;
                _runIsLevelMethod  = AccessTools.Method(typeof(SemiFunc), "RunIsLevel");
                QuickPocketPlugin.Log.LogDebug(
                    $"[QuickPocket] SemiFunc.RunIsLevel(): {(_runIsLevelMethod != null ? "encontrado." : "nao encontrado — HUD permanece OFF ate confirmacao.")}");
            }
            if (_runIsLevelMethod == null) return false;
            try { return (bool)_runIsLevelMethod.Invoke(null, null); }
            catch { return false; }
        }

        /// <summary>
        /// OnGUI can run several times per frame, and each call builds new GUIStyle objects. The
        /// black shadow label is drawn one pixel offset, under the white one.
        /// </summary>
        private void OnGUI()
        {
            // Stale instance guard
            if (this != Instance) return;
            if (!ShouldRenderHud()) return;

            // A -1 limit shows the sync text instead of a count.
            int limit = GetEffectiveLimit();
            bool syncing = limit < 0;
            int current = _localPocket.Count;
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                normal   = { textColor = Color.white }
            };

            // Sombra preta semitransparente
            GUIStyle shadowStyle = new GUIStyle(style)
            {
                normal = { textColor = new Color(0, 0, 0, 0.6f) }
            };

            Color prevColor = GUI.color;
            GUI.color = Color.white;
            string text = syncing ? "QuickPocket: sync..." : $"QuickPocket: {current}/{limit}";
            GUI.Label(new Rect(11, Screen.height - 29, 400, 24), text, shadowStyle);
            GUI.Label(new Rect(10, Screen.height - 30, 400, 24), text, style);

            if (!string.IsNullOrEmpty(_hudActionMessage))
            {
                // Worked example: a fade time of 3 s gives fadeStart = min(0.5, 0.6) = 0.5. At
                // elapsed 2.75 s, 0.25 s remain, so alpha is 0.5. From 3 s on the message is no
                // longer drawn. With HudAlwaysVisible on it stays at full alpha until replaced.
                float alpha = 1f;
                if (!QuickPocketPlugin.HudAlwaysVisible.Value)
                {
                    float elapsed = Time.time - _hudActionMessageTime;
                    float fadeSec = QuickPocketPlugin.HudFadeSeconds.Value;
                    if (elapsed >= fadeSec)
                    {
                        // The early return restores GUI.color first, so later GUI drawing is not
                        // tinted.
                        GUI.color = prevColor;
                        return;
                    }
                    float fadeStart = Mathf.Min(0.5f, fadeSec * 0.2f);
                    float remaining = fadeSec - elapsed;
                    if (remaining < fadeStart)
                        alpha = Mathf.Clamp01(remaining / fadeStart);
                }

                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(11, Screen.height - 53, 600, 24), _hudActionMessage, shadowStyle);
                GUI.Label(new Rect(10, Screen.height - 54, 600, 24), _hudActionMessage, style);
            }

            GUI.color = prevColor;
        }

        // -------------------------------------------------------------------
        // HUD message helper
        // -------------------------------------------------------------------
        private void SetHudMessage(string msg)
        {
            // Stores the text and its time; OnGUI fades it relative to that time. Setting an empty
            // string, as ClearPendingRequests does, hides the message line.
            _hudActionMessage     = msg;
            _hudActionMessageTime = Time.time;
        }

        private static string GetRejectHudMessage(string reason)
        {
            // Maps EligibilityChecker reject codes to HUD text. Some codes share a message, and
            // anything unlisted returns an empty string, which the caller does not show.
            switch (reason)
            {
                case "PlayerObjectBlocked":          return "Nao cabe gente viva no bolso.";
                case "PlayerBodyBlocked":            return "Esse ai ainda tem CPF.";
                case "PlayerDeathHeadBlocked":       return "Cabeca de jogador fica fora do bolso.";
                case "PhaseBridgeBlocked":
                case "WorldPropBlocked":             return "Isso e parte do nivel, nao um item.";
                case "UpgradeBlocked":               return "Upgrades ficam no lugar.";
                case "ScreamDollBlocked":
                case "SpecialItemBlocked":           return "Esse item nao pode ser guardado.";
                case "DeployableBlocked":            return "Deployables ficam no lugar.";
                case "WeaponBlocked":
                case "MeleeBlocked":                 return "Armas nao cabem no bolso.";
                case "DroneBlocked":                 return "Drones nao cabem no bolso.";
                case "EnemyBlocked":                 return "Isso e um inimigo, nao um item.";
                case "EnemyParentBlocked":           return "Esse item esta preso a um inimigo.";
                case "OrbBlocked":                   return "Orbs bloqueados nas configs.";
                default: return "";
            }
        }

        // -------------------------------------------------------------------
        // Clean item name for display
        // -------------------------------------------------------------------
        private static string CleanItemName(string raw)
        {
            // Example: "Box (Clone)" loses the marker and the trailing space, giving "Box". Null
            // gives an empty string.
            if (raw == null) return "";
            return raw.Replace("(Clone)", "").TrimEnd();
        }

        // -------------------------------------------------------------------
        // Multiplayer Protocol (ACK/NACK via PhotonEvent)
        // -------------------------------------------------------------------

        private static bool HasPendingRequest(Dictionary<int, PendingRequest> requests, int viewID)
        {
            // Linear scan of the values, because the dictionaries are keyed by nonce. Null entries
            // are skipped.
            foreach (KeyValuePair<int, PendingRequest> kv in requests)
                if (kv.Value != null && kv.Value.ViewID == viewID) return true;
            return false;
        }

        private void TrackPending(Dictionary<int, PendingRequest> requests, int nonce, int viewID, string type)
        {
            // The stored timestamp is what CheckRequestTimeouts compares against. The actor and
            // type are kept only for log output.
            int actor = SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            requests[nonce] = new PendingRequest(nonce, viewID, Time.time, actor, type, "Waiting");
        }

        private void ClearPendingRequests(string reason, bool hudReset, bool keepDropRequests = false)
        {
            int actor = SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            // The count is taken before clearing so the log reports how many entries were
            // discarded. With keepDropRequests, drop entries survive, so a later master ACK can
            // still restore items dropped on death or level change.
            int count = _pendingPocketAcks.Count + (keepDropRequests ? 0 : _pendingDropAcks.Count);
            _pendingPocketAcks.Clear();
            if (!keepDropRequests) _pendingDropAcks.Clear();
            // The HUD text is cleared only if it still shows the waiting message, so other
            // messages are not wiped.
            if (hudReset && _hudActionMessage == "Aguarde...") SetHudMessage("");
            if (count > 0)
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] cleanup actor={actor} reason={reason} restored=0 pendingCleared={count} hudReset={hudReset}");
        }

        /// <summary>
        /// Salva snapshot local do GO.
        /// Retorna null se PGO nao achado ou snapshot invalido.
        /// </summary>
        private ComponentSnapshot SaveLocalSnapshotFor(GameObject go, int viewID, int actorNumber)
        {
            // The PhysGrabObject is looked up on the object itself only, not on children or
            // parents. The result is null when it is absent or when the snapshot fails validation.
            if (go == null) return null;
            PhysGrabObject pgo = go.GetComponent<PhysGrabObject>();
            if (pgo == null) return null;
            ComponentSnapshot snap = PocketOperations.SaveSnapshot(pgo, viewID, actorNumber);
            return PocketOperations.ValidateSnapshot(snap) ? snap : null;
        }

        /// <summary>
        /// Lookup snapshot na _hostedPockets por (actorNumber, viewID).
        /// Retorna null se ausente.
        /// </summary>
        private ComponentSnapshot FindHostedSnapshot(int actorNumber, int viewID)
        {
            // Searches only the given actor's hosted list. The same viewID hosted for another
            // actor is not found.
            List<(int viewID, ComponentSnapshot snap)> list;
            if (!_hostedPockets.TryGetValue(actorNumber, out list)) return null;
            for (int i = 0; i < list.Count; i++)
                if (list[i].viewID == viewID) return list[i].snap;
            return null;
        }

        /// <summary>
        /// Oculta item remoto usando snapshot real.
        /// Salva um snapshot novo e o guarda no cache quando valido.
        /// </summary>
        private void HideRemoteItem(int viewID, GameObject go, int actorNumber, HideMode mode, string reason)
        {
            // The item is hidden even when no valid snapshot could be taken; null is passed on in
            // that case. Only a valid snapshot replaces the cached one.
            if (go == null) return;

            ComponentSnapshot snap = SaveLocalSnapshotFor(go, viewID, actorNumber);
            if (snap != null) _remoteSnapshots[viewID] = snap;

            PocketOperations.HidePocketedItemState(go, viewID, actorNumber, mode, reason, snap);
        }

        /// <summary>
        /// Restaura item remoto usando snapshot cacheado, com posicao final opcional.
        /// Remove snapshot do cache no fim.
        /// </summary>
        private void RestoreRemoteItem(int viewID, GameObject go, int actorNumber, RestoreMode mode, Vector3? finalPos, string reason)
        {
            // The cached snapshot may be absent, in which case null is passed. The cache entry is
            // removed afterwards either way, so a later hide starts from a fresh snapshot.
            if (go == null) return;

            ComponentSnapshot snap;
            _remoteSnapshots.TryGetValue(viewID, out snap);

            PocketOperations.RestorePocketedItemState(go, viewID, actorNumber, mode, finalPos, reason, snap);

            _remoteSnapshots.Remove(viewID);
        }

        /// <summary>
        /// Envia pedido de drop para o MasterClient restaurar item hosted. O cliente nao
        /// restaura localmente — o master responde com EV_ACK_DROP.
        /// Usado na morte e na mudanca de fase.
        /// </summary>
        private void SendHostedDropRequest(int viewID, Vector3 clientPos, string reason, bool trackPending)
        {
            // Same wire format as the request built in TryUnpocket, plus a reason string. With
            // trackPending the reply is matched by nonce in _pendingDropAcks.
            int nonce = ++_nonce;
            Hashtable data = new Hashtable
            {
                { "vid", viewID },
                { "nonce", nonce },
                { "cpx", clientPos.x },
                { "cpy", clientPos.y },
                { "cpz", clientPos.z },
                { "reason", reason }
            };
            RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent(EV_REQUEST_DROP, data, opts, SendOptions.SendReliable);
            if (trackPending) TrackPending(_pendingDropAcks, nonce, viewID, "Drop");
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            QuickPocketPlugin.Log.LogInfo($"[QP:MP] request drop actor={actor} viewID={viewID} nonce={nonce} clientPos={clientPos:F2} reason={reason}");
        }

        /// <summary>
        /// Static and reached through Instance. It does nothing when there is no manager or the
        /// view cannot be found.
        /// </summary>
        private static void ClientHideMapValuable(int vid, string itemName)
        {
            PocketManager mgr = Instance;
            PhotonView pv = PhotonView.Find(vid);
            if (mgr != null && pv != null)
                mgr.HideRemoteItem(vid, pv.gameObject, SemiFunc.IsMultiplayer() ? PhotonNetwork.LocalPlayer.ActorNumber : 0, HideMode.OwnerAck, "ClientHideMapValuableLegacy");
        }

        private static void ClientRestoreMapValuable(int vid, string itemName)
        {
            PocketManager mgr = Instance;
            PhotonView pv = PhotonView.Find(vid);
            if (mgr != null && pv != null)
                mgr.RestoreRemoteItem(vid, pv.gameObject, SemiFunc.IsMultiplayer() ? PhotonNetwork.LocalPlayer.ActorNumber : 0, RestoreMode.OwnerAck, null, "ClientRestoreMapValuableLegacy");
        }

        /// <summary>
        /// Events without a Hashtable payload are ignored. Requests are handled only on the master
        /// client, while ACK and deny events are handled on whichever client receives them.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.CustomData == null) return;
            Hashtable data = photonEvent.CustomData as Hashtable;
            if (data == null) return;

            switch (photonEvent.Code)
            {
                case EV_REQUEST_POCKET:
                    if (SemiFunc.IsMasterClientOrSingleplayer())
                        HandleHostPocketRequest(data, photonEvent.Sender);
                    break;
                case EV_ACK_POCKET:
                    HandleClientPocketAck(data);
                    break;
                case EV_DENY_POCKET:
                    HandleClientPocketDeny(data);
                    break;
                case EV_REQUEST_DROP:
                    if (SemiFunc.IsMasterClientOrSingleplayer())
                        HandleHostDropRequest(data, photonEvent.Sender);
                    break;
                case EV_ACK_DROP:
                    HandleClientDropAck(data);
                    break;
                case EV_DENY_DROP:
                    HandleClientDropDeny(data);
                    break;
            }
        }

        private void HandleHostPocketRequest(Hashtable data, int senderActor)
        {
            // The casts assume the sender wrote an int vid and nonce. A missing item name is shown
            // as "?".
            int viewID = (int)data["vid"];
            int nonce  = (int)data["nonce"];
            string item = data.ContainsKey("item") ? (string)data["item"] : "?";

            PhotonView pv = PhotonView.Find(viewID);
            bool exists = pv != null && pv.gameObject != null;
            // The viewID is refused if any actor's hosted list or the master's own pocket already
            // has it. Two players cannot pocket the same item.
            bool alreadyHosted = false;
            // Protecao contra double-pocket: procura viewID em qualquer sender E no host local.
            foreach (KeyValuePair<int, List<(int, ComponentSnapshot)>> kvp in _hostedPockets)
                foreach ((int sv, _) in kvp.Value)
                    if (sv == viewID) { alreadyHosted = true; break; }
            if (_localPocket.Contains(viewID))
                alreadyHosted = true;

            // The per-sender limit comes from the master's HostMaxOverride, clamped to 1..8, not
            // from the client's own settings. Example: an override of 3 with three items hosted
            // for the sender gives LimitReached.
            int hostedCount = _hostedPockets.ContainsKey(senderActor) ? _hostedPockets[senderActor].Count : 0;
            int effectiveSlots = Mathf.Clamp(QuickPocketPlugin.HostMaxOverride.Value, 1, 8);
            bool limitOK = hostedCount < effectiveSlots;
            // Confirma que o avatar do remetente existe.
            TryGetPositionByActorNumber(senderActor, out bool actorFound);
            // The master accepts requests only while its own HUD is unlocked and RunIsLevel is
            // true. During its own transitions the answer is "LevelChanging".
            bool hostReady = !_hudSuppressedForTransition && _cachedRunIsLevel;

            QuickPocketPlugin.Log.LogInfo($"[QP:MP] host received pocket actor={senderActor} viewID={viewID} exists={exists} alreadyHosted={alreadyHosted} limitOK={limitOK} actorFound={actorFound} hostReady={hostReady}");

            // Every reply to this request, ACK or deny, goes only to the requesting actor.
            RaiseEventOptions opts = new RaiseEventOptions { TargetActors = new[] { senderActor } };

            if (!exists || alreadyHosted || !limitOK || !actorFound || !hostReady)
            {
                // When several checks fail, the reason is chosen in a fixed order: NotFound,
                // AlreadyPocketed, LimitReached, ActorNotFound, then LevelChanging.
                string reason = !exists ? "NotFound" : alreadyHosted ? "AlreadyPocketed" : !limitOK ? "LimitReached" : !actorFound ? "ActorNotFound" : "LevelChanging";
                Hashtable ack = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "reason", reason } };
                PhotonNetwork.RaiseEvent(EV_DENY_POCKET, ack, opts, SendOptions.SendReliable);
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] host denied pocket actor={senderActor} viewID={viewID} reason={reason}");
                return;
            }

            PhysGrabObject pgo = pv.gameObject.GetComponent<PhysGrabObject>();
            if (pgo == null)
            {
                Hashtable ack = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "reason", "NoPgo" } };
                PhotonNetwork.RaiseEvent(EV_DENY_POCKET, ack, opts, SendOptions.SendReliable);
                return;
            }

            EligibilityInfo info = EligibilityChecker.Evaluate(pgo);
            if (!info.Eligible)
            {
                Hashtable ack = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "reason", info.RejectReason ?? "NotEligible" } };
                PhotonNetwork.RaiseEvent(EV_DENY_POCKET, ack, opts, SendOptions.SendReliable);
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] host denied pocket actor={senderActor} viewID={viewID} reason={info.RejectReason ?? "NotEligible"}");
                return;
            }

            // Snapshot e hide no host, antes de publicar as Room Properties.
            ComponentSnapshot snap = PocketOperations.SaveSnapshot(pgo, viewID, senderActor);
            if (!PocketOperations.ValidateSnapshot(snap))
            {
                Hashtable ack = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "reason", "SnapshotFailed" } };
                PhotonNetwork.RaiseEvent(EV_DENY_POCKET, ack, opts, SendOptions.SendReliable);
                return;
            }
            if (!PocketOperations.HidePocketedItemState(pv.gameObject, viewID, senderActor, HideMode.HostHosted, "HostPocketRequest", snap))
            {
                Hashtable ack = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "reason", "HideFailed" } };
                PhotonNetwork.RaiseEvent(EV_DENY_POCKET, ack, opts, SendOptions.SendReliable);
                return;
            }

            if (!_hostedPockets.ContainsKey(senderActor))
                _hostedPockets[senderActor] = new List<(int, ComponentSnapshot)>();
            _hostedPockets[senderActor].Add((viewID, snap));

            // The master publishes the sender's full hosted list under the sender's own key. This
            // replaces whatever that client last published, and every client sees the new item
            // through its property diff.
            int[] viewIDs = new int[_hostedPockets[senderActor].Count];
            for (int k = 0; k < viewIDs.Length; k++)
                viewIDs[k] = _hostedPockets[senderActor][k].viewID;
            Hashtable props = new Hashtable { { PropKeyForActor(senderActor), viewIDs } };
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);

            // The ACK carries the snapshot's item name, which the client shows on its HUD.
            Hashtable ackData = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "item", snap.ItemName } };
            PhotonNetwork.RaiseEvent(EV_ACK_POCKET, ackData, opts, SendOptions.SendReliable);
            QuickPocketPlugin.Log.LogInfo($"[QP:MP] host pocket actor={senderActor} viewID={viewID} item={snap.ItemName} result=ACK hostedCount={_hostedPockets[senderActor].Count}");
        }

        private void HandleHostDropRequest(Hashtable data, int senderActor)
        {
            // The snapshot is looked up only in the sender's own list. Asking to drop an item
            // hosted for another actor produces NotHosted.
            int viewID = (int)data["vid"];
            int nonce  = (int)data["nonce"];
            ComponentSnapshot snap = null;
            int snapIndex = -1;

            // Buscar snapshot na _hostedPockets — usar snapshot correto do bolso.
            List<(int viewID, ComponentSnapshot snap)> list;
            if (_hostedPockets.TryGetValue(senderActor, out list))
            {
                for (int k = 0; k < list.Count; k++)
                {
                    if (list[k].viewID == viewID)
                    {
                        snap = list[k].snap;
                        snapIndex = k;
                        break;
                    }
                }
            }

            RaiseEventOptions opts = new RaiseEventOptions { TargetActors = new[] { senderActor } };

            if (snap == null)
            {
                Hashtable ack = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "reason", "NotHosted" } };
                PhotonNetwork.RaiseEvent(EV_DENY_DROP, ack, opts, SendOptions.SendReliable);
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] host deny drop actor={senderActor} viewID={viewID} reason=NotHosted");
                return;
            }

            // Prefere a posicao atual do avatar; cai para a posicao enviada pelo cliente.
            Vector3 playerPos = TryGetPositionByActorNumber(senderActor, out bool actorFound);
            Vector3 dropBase;
            bool clientPosProvided = data.ContainsKey("cpx");
            if (clientPosProvided)
            {
                Vector3 clientPos = new Vector3((float)data["cpx"], (float)data["cpy"], (float)data["cpz"]);
                dropBase = actorFound ? playerPos : clientPos;
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] host resolve actor={senderActor} avatarFound={actorFound} avatarPos={playerPos:F2} reqPos={clientPos:F2} dist={Vector3.Distance(playerPos, clientPos):F2} base={(actorFound ? "RemoteAvatar" : "RequestFallback")}");
            }
            else
            {
                dropBase = playerPos;
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] host resolve actor={senderActor} avatarFound={actorFound} avatarPos={playerPos:F2} base=AvatarOnly");
            }

            // Offset de altura acima da base.
            Vector3 dropPos = dropBase + Vector3.up * 0.5f;
            PhotonView pv = PhotonView.Find(viewID);
            if (pv == null || pv.gameObject == null)
            {
                // The "clear" flag tells HandleClientDropDeny to remove the item from the client's
                // pocket too. The master also drops its hosted entry and republishes the sender's
                // list.
                Hashtable ack = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "reason", "ItemDestroyed" }, { "clear", true } };
                PhotonNetwork.RaiseEvent(EV_DENY_DROP, ack, opts, SendOptions.SendReliable);
                list.RemoveAt(snapIndex);
                if (list.Count == 0)
                    _hostedPockets.Remove(senderActor);
                int[] viewIDsDestroyed = _hostedPockets.ContainsKey(senderActor) ? Array.ConvertAll(_hostedPockets[senderActor].ToArray(), e => e.viewID) : new int[0];
                // When no items remain, the key is set to null, which removes that custom property
                // from the room in Photon.
                Hashtable propsD = new Hashtable { { PropKeyForActor(senderActor), viewIDsDestroyed.Length > 0 ? viewIDsDestroyed : null } };
                PhotonNetwork.CurrentRoom.SetCustomProperties(propsD);
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] host deny drop actor={senderActor} viewID={viewID} reason=ItemDestroyed clear=True");
                return;
            }

            // Restaura usando o snapshot do host.
            PocketOperations.RestorePocketedItemState(pv.gameObject, viewID, senderActor, RestoreMode.HostHosted, dropPos, "HostDropRequest", snap);

            // Remove da _hostedPockets e propaga.
            list.RemoveAt(snapIndex);
            if (list.Count == 0)
                _hostedPockets.Remove(senderActor);

            int[] viewIDs = _hostedPockets.ContainsKey(senderActor) ? Array.ConvertAll(_hostedPockets[senderActor].ToArray(), e => e.viewID) : new int[0];
            Hashtable props = new Hashtable { { PropKeyForActor(senderActor), viewIDs.Length > 0 ? viewIDs : null } };
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);

            // The ACK carries the exact drop point, so the client restores its local copy at the
            // same place.
            Hashtable ackData = new Hashtable { { "vid", viewID }, { "nonce", nonce }, { "px", dropPos.x }, { "py", dropPos.y }, { "pz", dropPos.z }, { "item", snap.ItemName } };
            PhotonNetwork.RaiseEvent(EV_ACK_DROP, ackData, opts, SendOptions.SendReliable);
            QuickPocketPlugin.Log.LogInfo($"[QP:MP] host drop actor={senderActor} viewID={viewID} item={snap.ItemName} pos={dropPos:F2} result=OK");
        }

        private void HandleClientPocketAck(Hashtable data)
        {
            // The casts assume the int fields written by the host.
            int viewID = (int)data["vid"];
            int nonce  = (int)data["nonce"];
            string item = data.ContainsKey("item") ? (string)data["item"] : "?";

            // A nonce that timed out or was cleared is no longer present, and the ACK is then
            // ignored entirely.
            if (!_pendingPocketAcks.ContainsKey(nonce)) return;
            _pendingPocketAcks.Remove(nonce);

            // O item esta fisicamente com o host; o client apenas registra localmente e esconde visualmente.
            if (_localPocket.Contains(viewID)) return;
            _localPocket.Add(viewID);
            // Marking the item as hosted sends later unpockets through EV_REQUEST_DROP, and makes
            // enforcement use the OwnerAck hide mode for it.
            _clientHostedItems.Add(viewID);

            PhotonView pv = PhotonView.Find(viewID);
            if (pv != null && pv.gameObject != null)
                HideRemoteItem(viewID, pv.gameObject, PhotonNetwork.LocalPlayer.ActorNumber, HideMode.OwnerAck, "ACK_POCKET");
            else
            {
                // If the view is not instantiated yet, the hide is queued as a late-join entry for
                // this client's own actor.
                _pendingLateJoin[viewID] = Time.time + LATE_JOIN_TIMEOUT;
                _pendingLateJoinActors[viewID] = PhotonNetwork.LocalPlayer.ActorNumber;
            }

            int limit = GetEffectiveLimit();
            SetHudMessage($"Guardado: {CleanItemName(item)} ({_localPocket.Count}/{limit})");
            int actor = SemiFunc.IsMultiplayer() ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            QuickPocketPlugin.Log.LogInfo($"[QP:MP] ack pocket actor={actor} viewID={viewID} result=OK count={_localPocket.Count}/{limit}");
        }

        private void HandleClientPocketDeny(Hashtable data)
        {
            // A deny is not checked against the pending map. Any matching nonce entry is removed,
            // and the reason is shown on the HUD.
            int viewID = (int)data["vid"];
            int nonce  = (int)data["nonce"];
            string reason = data.ContainsKey("reason") ? (string)data["reason"] : "?";
            _pendingPocketAcks.Remove(nonce);
            SetHudMessage($"Nao foi possivel guardar: {reason}");
            QuickPocketPlugin.Log.LogInfo($"[QP:MP] deny pocket viewID={viewID} reason={reason}");
        }

        private void HandleClientDropAck(Hashtable data)
        {
            int viewID = (int)data["vid"];
            int nonce  = (int)data["nonce"];
            string item = data.ContainsKey("item") ? (string)data["item"] : "?";

            // Stale or unknown nonces are ignored, in the same way as for pocket ACKs.
            if (!_pendingDropAcks.ContainsKey(nonce)) return;
            _pendingDropAcks.Remove(nonce);

            Vector3 final = Vector3.zero;
            bool hasFinal = data.ContainsKey("px");
            if (hasFinal) final = new Vector3((float)data["px"], (float)data["py"], (float)data["pz"]);

            // Remove do pocket local — host ja restaurou o item.
            _localPocket.Remove(viewID);
            _clientHostedItems.Remove(viewID);

            PhotonView pv = PhotonView.Find(viewID);
            if (pv != null && pv.gameObject != null)
                RestoreRemoteItem(viewID, pv.gameObject, PhotonNetwork.LocalPlayer.ActorNumber, RestoreMode.OwnerAck, hasFinal ? final : null, "ACK_DROP");
            else
                _remoteSnapshots.Remove(viewID);

            int limit = GetEffectiveLimit();
            int current = _localPocket.Count;
            SetHudMessage($"Retirado: {CleanItemName(item)} ({current}/{limit})");
            int actor = SemiFunc.IsMultiplayer() ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            QuickPocketPlugin.Log.LogInfo($"[QP:MP] ack drop actor={actor} viewID={viewID} result=OK finalPos={(hasFinal ? final.ToString("F2") : "n/a")} count={current}/{limit}");
        }

        private void HandleClientDropDeny(Hashtable data)
        {
            int viewID = (int)data["vid"];
            int nonce  = (int)data["nonce"];
            string reason = data.ContainsKey("reason") ? (string)data["reason"] : "?";
            // Without the clear flag the item stays in the pocket, still hosted, and can be
            // requested again.
            _pendingDropAcks.Remove(nonce);

            // ItemDestroyed deny: item foi destruido no master. Limpa o cliente local
            // pra evitar pocket fantasma.
            if (data.ContainsKey("clear") && (bool)data["clear"])
            {
                _localPocket.Remove(viewID);
                _clientHostedItems.Remove(viewID);
                _remoteSnapshots.Remove(viewID);
            }

            SetHudMessage($"Nao foi possivel retirar: {reason}");
            QuickPocketPlugin.Log.LogInfo($"[QP:MP] deny drop viewID={viewID} reason={reason}");
        }

        private void CheckRequestTimeouts()
        {
            // Expired nonces are collected first and removed afterwards, because a Dictionary
            // cannot change during enumeration. Example: a request sent at t=10 expires on the
            // first Update after t=15. Only the HUD message and the log react; a timed-out drop
            // leaves the item in the pocket.
            float now = Time.time;
            List<int> expiredPocket = new List<int>();
            foreach (KeyValuePair<int, PendingRequest> kvp in _pendingPocketAcks)
                if (now - kvp.Value.Timestamp > MP_REQUEST_TIMEOUT) expiredPocket.Add(kvp.Key);
            foreach (int n in expiredPocket)
            {
                PendingRequest pend = _pendingPocketAcks[n];
                _pendingPocketAcks.Remove(n);
                SetHudMessage("Timeout — tente novamente.");
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] timeout actor={pend.Actor} nonce={n} type={pend.Type} viewID={pend.ViewID} cleared=True hudReset=True");
            }

            List<int> expiredDrop = new List<int>();
            foreach (KeyValuePair<int, PendingRequest> kvp in _pendingDropAcks)
                if (now - kvp.Value.Timestamp > MP_REQUEST_TIMEOUT) expiredDrop.Add(kvp.Key);
            foreach (int n in expiredDrop)
            {
                PendingRequest pend = _pendingDropAcks[n];
                _pendingDropAcks.Remove(n);
                SetHudMessage("Timeout no drop — tente novamente.");
                QuickPocketPlugin.Log.LogInfo($"[QP:MP] timeout actor={pend.Actor} nonce={n} type={pend.Type} viewID={pend.ViewID} cleared=True hudReset=True");
            }
        }

        // -------------------------------------------------------------------
        // Helpers
        // -------------------------------------------------------------------

        private static Vector3 TryGetPositionByActorNumber(int actorNumber, out bool found)
        {
            // Scans every PlayerAvatar in the scene on each call and matches the owner of its
            // PhotonView. If there is no match, found is false and the fixed point (0, 2, 0) is
            // returned.
            foreach (PlayerAvatar avatar in UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
            {
                PhotonView pv = avatar.GetComponent<PhotonView>();
                if (pv != null && pv.OwnerActorNr == actorNumber)
                {
                    found = true;
                    return avatar.transform.position;
                }
            }
            found = false;
            return Vector3.up * 2f;
        }

        private static Vector3 GetPositionByActorNumber(int actorNumber)
        {
            // Same lookup without the found flag, so a miss silently yields (0, 2, 0).
            return TryGetPositionByActorNumber(actorNumber, out _);
        }

        // -------------------------------------------------------------------
        // Photon IInRoomCallbacks
        // -------------------------------------------------------------------

        public void OnRoomPropertiesUpdate(Hashtable changedProps)
        {
            // The limit is recomputed only when a host key changed. Actor keys in the same update
            // are still processed below.
            if (changedProps.ContainsKey(PROP_HOST_MAX_SLOTS) || changedProps.ContainsKey(PROP_USE_HOST_LIMIT))
            {
                ReadHostLimit();
                QuickPocketPlugin.Log.LogDebug($"[QuickPocket] Limite recalculado apos update: {_cachedEffectiveLimit}");
            }

            int localActorNr = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            foreach (object key in changedProps.Keys)
            {
                string keyStr = key as string;
                if (keyStr == null || keyStr == PROP_HOST_MAX_SLOTS || keyStr == PROP_USE_HOST_LIMIT) continue;
                if (!keyStr.StartsWith("QP_")) continue;

                if (!int.TryParse(keyStr.Substring(3), out int actorNumber)) continue;
                // This client's own key is skipped, so the list the master publishes on this
                // client's behalf is never diffed here; _localPocket is driven by ACKs instead.
                if (actorNumber == localActorNr) continue;

                // A removed property arrives as null and a non-array value also becomes null.
                // ProcessRemotePocketUpdate treats both as an empty list and restores everything
                // it had listed for that actor.
                int[] viewIDs = changedProps[key] as int[];
                ProcessRemotePocketUpdate(actorNumber, viewIDs);
            }
        }

        public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) { }

        // When a remote player leaves, the Master Client restores the items it hosted for
        // that player (snapshot restore, or safe defaults when no snapshot exists), then
        // clears the player's room property.
        public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            // Only the master client restores anything; other clients return here.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            int actor = otherPlayer.ActorNumber;
            QuickPocketPlugin.Log.LogDebug($"[QuickPocket] Jogador {actor} saiu. Master restaurando itens.");

            // Restaurar hostedPockets com estado correto do host (snapshot real).
            List<(int viewID, ComponentSnapshot snap)> hostedList;
            if (_hostedPockets.TryGetValue(actor, out hostedList))
            {
                // All items of the departed actor share one point above the master's own avatar.
                // The snapshot restore is used when a snapshot exists, otherwise safe defaults.
                Vector3 dropPos = GetSafeDropPosition();
                foreach ((int viewID, ComponentSnapshot snap) in hostedList)
                {
                    PhotonView pv = PhotonView.Find(viewID);
                    if (pv != null)
                    {
                        if (snap != null)
                            PocketOperations.RestorePocketedItemState(pv.gameObject, viewID, actor, RestoreMode.Cleanup, dropPos, "PlayerLeft", snap);
                        else
                            PocketOperations.RestorePocketedItemState(pv.gameObject, viewID, actor, RestoreMode.SafeDefaults, dropPos, "PlayerLeft", null);
                    }
                }
                _hostedPockets.Remove(actor);
                QuickPocketPlugin.Log.LogDebug($"[QP:MP] host restored hostedPockets for disconnected actor={actor} count={hostedList.Count}");
            }

            // Legacy fallback: restaurar remoteHides com SafeDefaults.
            List<int> viewIDs;
            // Entries here come from the non-master branch of ProcessRemotePocketUpdate. Their
            // items are restored with safe defaults, and any late-join retries for them are
            // cancelled.
            if (_remoteHides.TryGetValue(actor, out viewIDs))
            {
                Vector3 dropPos = GetSafeDropPosition();
                foreach (int viewID in viewIDs)
                {
                    _pendingLateJoin.Remove(viewID);
                    _pendingLateJoinActors.Remove(viewID);
                    PhotonView pv = PhotonView.Find(viewID);
                    if (pv != null)
                    {
                        PocketOperations.RestorePocketedItemState(pv.gameObject, viewID, actor, RestoreMode.SafeDefaults, dropPos, "PlayerLeftRemote", null);
                    }
                }
                _remoteHides.Remove(actor);
            }

            // Limpar Room Properties desse ator.
            Hashtable props = new Hashtable { { PropKeyForActor(actor), null } };
            // Setting the departed actor's key to null removes it. Other clients'
            // OnRoomPropertiesUpdate then diffs it as an empty list and restores those items
            // locally.
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient) { }
        public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps) { }

        // -------------------------------------------------------------------
        // Photon IMatchmakingCallbacks
        // -------------------------------------------------------------------

        public void OnJoinedRoom()
        {
            // Reads the host limit and hides other players' listed items on joining. The
            // _lateJoinProcessed flag keeps this to once per room.
            ProcessLateJoin();
        }

        // ClearAllState is idempotent and cheap, so it is safe to run here even
        // when other cleanup paths already ran.
        public void OnLeftRoom()
        {
            // Leaving the room resets all local, remote and hosted state, so nothing carries over
            // into the next room.
            ClearAllState();
        }

        public void OnFriendListUpdate(List<Photon.Realtime.FriendInfo> friendList) { }

        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
    }
}
