/*
 * Puts an item with a PhysGrabObject into a hidden "pocketed" state and brings it back, using only
 * local component changes. SaveSnapshot records the original enabled flags, layers, rigidbody
 * settings, audio state and map marker of the item and all its children. HidePocketedItemState
 * then disables or silences those same components and moves every transform to the Ignore Raycast
 * layer. RestorePocketedItemState writes the recorded values back and places the item at a final
 * position, or forces everything visible and physical when no snapshot exists.
 * IsPocketStateConsistent compares the live objects with what a hide leaves behind, and the only
 * shared state is a lazily resolved reflection handle for the marker's sprite renderer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuickPocket
{
    /// <summary>
    /// Functions for pocket hide and restore.
    /// Each one documents exactly what state it reads/writes.
    /// Nothing here calls network or runs coroutines.
    /// </summary>
    internal static class PocketOperations
    {
        /// <summary>
        /// Unity's built-in Ignore Raycast layer index. Hide moves every transform of the item
        /// here, and IsPocketStateConsistent treats any recorded transform on another layer as a
        /// sign the item is no longer hidden.
        /// </summary>
        private const int LAYER_IGNORE_RAYCAST = 2;

        /// <summary>
        /// Reflection handle for the MapValuable field named spriteRenderer, resolved on first use
        /// by GetMapValuableSpriteRenderer. If the field is absent it stays null, and markers are
        /// then toggled by deactivating their GameObject instead.
        /// </summary>
        private static FieldInfo _mapValuableSpriteRendererField;
        /// <summary>
        /// Set once the lookup has run, so a failed lookup is not repeated on every call.
        /// </summary>
        private static bool _mapValuableSpriteRendererChecked;

        // -------------------------------------------------------------------
        // Snapshot / Validate / ApplyHide / RestoreSnapshot
        // -------------------------------------------------------------------

        /// <summary>
        /// Builds a ComponentSnapshot from the current state of a go.
        /// Non-destructive: reads values but does not modify anything.
        /// Returns null if pgo is null.
        /// </summary>
        internal static ComponentSnapshot SaveSnapshot(PhysGrabObject pgo, int viewID, int actorNumber)
        {
            // Both the component and its GameObject are checked; Unity's overloaded null check
            // also reports a destroyed object as null.
            if (pgo == null || pgo.gameObject == null)
                return null;

            GameObject go = pgo.gameObject;
            var snap = new ComponentSnapshot
            {
                ViewID = viewID,
                ActorNumber = actorNumber,
                ItemName = go.name,
            };

            // Each Build* helper pairs a live component with its current state, e.g. (collider,
            // true) for an enabled collider. Hide and restore later walk these same arrays, so
            // components added to the item after this call are not touched by a snapshot-based
            // hide or restore.
            snap.ModifiedColliders = BuildColliderSnapshot(go);
            snap.ModifiedRenderers = BuildRendererSnapshot(go);
            // Inactive children are included, and the root's own Transform is part of the result,
            // so a live object always yields at least one layer entry. This is the same logic as
            // BuildLayerSnapshot, written inline.
            var transforms = go.GetComponentsInChildren<Transform>(true);
            var layerList = new (GameObject, int)[transforms.Length];
            for (int li = 0; li < transforms.Length; li++)
            {
                GameObject t = transforms[li].gameObject;
                layerList[li] = (t, t.layer);
            }
            snap.ModifiedLayers = layerList;

            // Prefers the rigidbody held by the PhysGrabObject and only falls back to the root's
            // Rigidbody. Without any body, ModifiedRigidbody stays false and restore only moves
            // the transform.
            var rb = pgo.rb != null ? pgo.rb : go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                snap.ModifiedRigidbody = true;
                snap.OriginalKinematic = rb.isKinematic;
                snap.OriginalGravity = rb.useGravity;
                snap.OriginalDetectCollisions = rb.detectCollisions;
            }

            // Recorded because hide always disables the PhysGrabObject and a snapshot-based
            // restore sets this flag back.
            snap.PgoWasEnabled = pgo.enabled;
            snap.ModifiedLights = BuildLightSnapshot(go);
            snap.ModifiedAudioSources = BuildAudioSnapshot(go);
            snap.ModifiedParticleSystems = BuildParticleSnapshot(go);
            // Trail renderers carry no recorded state; hide and restore only clear them.
            snap.ModifiedTrailRenderers = go.GetComponentsInChildren<TrailRenderer>(true);
            snap.ModifiedLineRenderers = go.GetComponentsInChildren<LineRenderer>(true);
            // Only behaviours whose type names pass IsSuppressibleBehaviourName are captured, each
            // with its current enabled flag.
            snap.ModifiedBehaviours = BuildSuppressedBehaviourSnapshot(go);

            // The marker is found by a scene-wide search rather than inside the item's hierarchy,
            // and it is cached in the snapshot. Both outputs stay null for items without a
            // ValuableObject.
            FindMapMarker(go, out snap.MapValuableMarker, out snap.MapValuableSpriteRenderer);
            QuickPocketPlugin.Log.LogDebug(
                "[QP:MapMarker] item=" + snap.ItemName +
                " markerFound=" + (snap.MapValuableMarker != null) +
                " spriteRenderer=" + (snap.MapValuableSpriteRenderer != null ? "found" : "null"));

            return snap;
        }

        /// <summary>
        /// Validates a snapshot for structural usability.
        /// Returns false with a logged reason if the snapshot is unusable.
        /// </summary>
        internal static bool ValidateSnapshot(ComponentSnapshot snap)
        {
            if (snap == null)
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Snapshot e nulo.");
                return false;
            }
            // Only colliders, renderers and layers are required. Null light, audio, particle,
            // trail or behaviour arrays pass, and HidePocketedItemState rebuilds those from the
            // live object instead.
            if (snap.ModifiedColliders == null)
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Snapshot sem colliders: " + snap.ItemName);
                return false;
            }
            if (snap.ModifiedRenderers == null)
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Snapshot sem renderers: " + snap.ItemName);
                return false;
            }
            // An empty layer array fails too, since even a childless object yields its root
            // transform.
            if (snap.ModifiedLayers == null || snap.ModifiedLayers.Length == 0)
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Snapshot sem layers: " + snap.ItemName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hides the go locally using the snapshot if provided.
        /// </summary>
        internal static bool ApplyHide(GameObject go, ComponentSnapshot snap)
        {
            // A null snapshot hides with viewID 0 and owner 0, which only reach log output. It
            // also makes HidePocketedItemState collect every component from the live hierarchy.
            int viewID = snap?.ViewID ?? 0;
            int actorN = snap?.ActorNumber ?? 0;
            return HidePocketedItemState(go, viewID, actorN, HideMode.Local, "ApplyHide", snap);
        }

        /// <summary>
        /// Restores the go locally from the snapshot at the target position.
        /// </summary>
        internal static void RestoreSnapshot(GameObject go, ComponentSnapshot snap, Vector3 targetPosition)
        {
            // With a null snapshot, restore takes the fallback branch that forces colliders,
            // renderers, audio sources and suppressible behaviours on.
            int viewID = snap?.ViewID ?? 0;
            int actorN = snap?.ActorNumber ?? 0;
            RestorePocketedItemState(
                go, viewID, actorN,
                RestoreMode.Local,
                targetPosition,
                "RestoreSnapshot",
                snap);
        }

        // -------------------------------------------------------------------
        // HidePocketedItemState
        // -------------------------------------------------------------------
        internal static bool HidePocketedItemState(
            GameObject go,
            int viewID,
            int ownerActor,
            HideMode mode,
            string reason,
            ComponentSnapshot snap = null)
        {
            // Returns false only for a null object or for a snapshot that fails ValidateSnapshot.
            // After that every step runs and the result is true, even if the item has none of the
            // handled components.
            if (go == null)
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Hide cancelado: GameObject nulo.");
                return false;
            }

            // Validate snapshot early so error carries context
            if (snap != null && !ValidateSnapshot(snap))
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Hide cancelado: snapshot invalido.");
                return false;
            }

            // Logs use the name saved in the snapshot, falling back to the live object name.
            string itemName = snap != null ? snap.ItemName : go.name;

            // ---- PGO disable ----
            PhysGrabObject pgo = go.GetComponent<PhysGrabObject>();
            // Disabled unconditionally; a snapshot-based restore sets it back from PgoWasEnabled.
            if (pgo != null)
                pgo.enabled = false;

            // ---- Rigidbody kinematic ----
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // The body is frozen in place. Velocities are cleared while it is still dynamic, then
            // it becomes kinematic with gravity and collision detection off. That is the state
            // IsPocketStateConsistent expects: kinematic true and detectCollisions false.
            if (rb != null)
            {
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.detectCollisions = false;
            }

            // ---- Colliders ----
            int colCount = 0, activeCount = 0, triggerCount = 0;
            // Each component group below uses the snapshot's array when present and otherwise
            // builds one from the live hierarchy. So a hide without a snapshot still reaches every
            // child, inactive ones included.
            var colliders = snap != null && snap.ModifiedColliders != null
                ? snap.ModifiedColliders
                : BuildColliderSnapshot(go);
            // The counts are for the log only. colCount counts live colliders, activeCount those
            // that were enabled before this loop, and triggerCount the triggers among them.
            foreach (var ce in colliders)
            {
                Collider c = ce.Item1;
                if (c == null) continue;
                colCount++;
                if (c.isTrigger) triggerCount++;
                if (c.enabled) activeCount++;
                c.enabled = false;
            }

            // ---- Renderers ----
            int renCount = 0, renActive = 0;
            var renderers = snap != null && snap.ModifiedRenderers != null
                ? snap.ModifiedRenderers
                : BuildRendererSnapshot(go);
            // Same pattern for renderers: renActive is how many were visible before being turned
            // off.
            foreach (var re in renderers)
            {
                Renderer r = re.Item1;
                if (r == null) continue;
                renCount++;
                if (r.enabled) renActive++;
                r.enabled = false;
            }

            // ---- Lights (only enabled=false) ----
            var lights = snap != null && snap.ModifiedLights != null
                ? snap.ModifiedLights
                : BuildLightSnapshot(go);
            // Lights are only switched off; their recorded flags are what restore writes back.
            foreach (var le in lights)
            {
                Light l = le.Item1;
                if (l != null)
                    l.enabled = false;
            }

            // ---- Audio ----
            int audioCount = 0, playingStopped = 0, mutedCount = 0;
            var audioEntries = snap != null && snap.ModifiedAudioSources != null
                ? snap.ModifiedAudioSources
                : BuildAudioSnapshot(go);
            foreach (var ae in audioEntries)
            {
                AudioSource a = ae.Item1;
                if (a == null) continue;
                audioCount++;
                // The source is stopped but kept enabled, muted and at volume 0.
                // IsPocketStateConsistent requires enabled, not playing, muted and volume at most
                // 0.001, so disabling it here would make the check fail.
                // May enable a source that was disabled. The snapshot's original enabled flag is
                // what restore puts back. Enabling comes before the stop, so a play-on-awake source
                // that starts on enable is stopped too.
                if (!a.enabled) a.enabled = true;
                if (a.isPlaying) { a.Stop(); playingStopped++; }
                // Counts a source as newly muted unless it was already both muted and at volume 0.
                // The values it had before hiding live in the snapshot, not here.
                bool wasMutedAlready = a.mute && a.volume == 0f;
                if (!wasMutedAlready) mutedCount++;
                a.mute = true;
                a.volume = 0f;
            }

            // ---- ParticleSystems ----
            var particles = snap != null && snap.ModifiedParticleSystems != null
                ? snap.ModifiedParticleSystems
                : BuildParticleSnapshot(go);
            // StopEmittingAndClear with withChildren true also removes particles already emitted,
            // so none stay visible at the item's position.
            foreach (var pe in particles)
            {
                ParticleSystem ps = pe.Item1;
                if (ps != null)
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // ---- TrailRenderer ----
            var trails = snap != null && snap.ModifiedTrailRenderers != null
                ? snap.ModifiedTrailRenderers
                : go.GetComponentsInChildren<TrailRenderer>(true);
            // Clearing drops any trail segments already drawn; the components themselves stay
            // enabled.
            foreach (var trail in trails)
            {
                if (trail != null)
                    trail.Clear();
            }

            // ---- Behaviours: general suppression by name ----
            int behaviourDisabled = 0;
            int damageCount = 0;
            // Damage-like behaviours are a subset of the suppressed set and are only counted for
            // the log. Every listed behaviour that was enabled is disabled, and ones already off
            // are left as they are.
            var behaviours = snap != null && snap.ModifiedBehaviours != null
                ? snap.ModifiedBehaviours
                : BuildSuppressedBehaviourSnapshot(go);
            foreach (var be in behaviours)
            {
                Behaviour comp = be.Item1;
                if (comp == null) continue;
                if (IsDamageOrHazardBehaviour(comp))
                    damageCount++;
                if (comp.enabled)
                {
                    comp.enabled = false;
                    behaviourDisabled++;
                }
            }

            // ---- Map marker ----
            bool markerHidden = SetMapMarkerVisible(go, snap, viewID, ownerActor, false, null, MarkerSide(mode), reason);

            // ---- SetLayer(IgnoreRaycast) — always last ----
            var layers = snap != null && snap.ModifiedLayers != null
                ? snap.ModifiedLayers
                : BuildLayerSnapshot(go);
            // Moves every transform, root included, to layer 2. When no snapshot was passed, the
            // layers read here are not kept, and restore without a snapshot sets every layer to 0
            // instead.
            foreach (var ly in layers)
            {
                GameObject t = ly.Item1;
                if (t != null) t.layer = LAYER_IGNORE_RAYCAST;
            }

            // Reads the body after the changes, so the log shows the hidden state, e.g.
            // rbDetect=False rbKinematic=True, or "none" without a rigidbody.
            string rbDC = rb != null ? rb.detectCollisions.ToString() : "none";
            string rbK = rb != null ? rb.isKinematic.ToString() : "none";
            QuickPocketPlugin.Log.LogDebug(
                "[QP:AudioHide] viewID=" + viewID +
                " audioSources=" + audioCount +
                " stopped=" + playingStopped +
                " muted=" + mutedCount +
                " behavioursDisabled=" + behaviourDisabled);
            QuickPocketPlugin.Log.LogDebug(
                "[QP:HideState] viewID=" + viewID + " item=" + itemName +
                " mode=" + mode + " reason=" + reason +
                " renderers=" + renCount + " renderersDisabled=" + renActive +
                " colliders=" + colCount + " disabled=" + activeCount + " triggers=" + triggerCount +
                " rbDetect=" + rbDC + " rbKinematic=" + rbK +
                " damageBehaviours=" + damageCount +
                " audio=" + audioCount +
                " marker=" + markerHidden);

            return true;
        }

        // -------------------------------------------------------------------
        // RestorePocketedItemState
        // -------------------------------------------------------------------
        internal static void RestorePocketedItemState(
            GameObject go,
            int viewID,
            int ownerActor,
            RestoreMode mode,
            Vector3? finalPos,
            string reason,
            ComponentSnapshot snap = null)
        {
            // Returns without logging for a null object.
            if (go == null) return;

            string itemName = snap != null ? snap.ItemName : go.name;
            int collidersRestoredCount = 0;
            int audioRestored = 0;

            if (snap != null)
            {
                // --- Restore layers (original per-transform layers) ---
                if (snap.ModifiedLayers != null)
                {
                    // Layers go back first, per object, from the values recorded before hiding.
                    // Objects destroyed since then read as null and are skipped.
                    foreach (var (t, origLayer) in snap.ModifiedLayers)
                    {
                        if (t != null)
                            t.layer = origLayer;
                    }
                }

                // --- Rigidbody restoration ---
                Rigidbody rb = go.GetComponent<Rigidbody>();
                // Runs only if the snapshot recorded a body. The live body is looked up again on
                // the root rather than taken from the snapshot.
                if (rb != null && snap.ModifiedRigidbody)
                {
                    rb.isKinematic = true; // keep kinematic during set-position
                    // Teleport to final position while kinematic
                    if (finalPos.HasValue)
                    {
                        // Both the transform and the rigidbody position are written, so the body's
                        // position matches the transform at once.
                        go.transform.position = finalPos.Value;
                        rb.position = finalPos.Value;
                    }
                    // Now transition to the original physics settings
                    rb.isKinematic = snap.OriginalKinematic;
                    rb.useGravity = snap.OriginalGravity;
                    rb.detectCollisions = snap.OriginalDetectCollisions;
                    // Velocity must be cleared after non-kinematic transition
                    if (!rb.isKinematic)
                    {
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                }
                else
                {
                    if (finalPos.HasValue)
                        go.transform.position = finalPos.Value;
                }

                // --- Renderers ---
                if (snap.ModifiedRenderers != null)
                {
                    // Each renderer takes its saved flag, so a renderer that was already disabled
                    // before hiding stays disabled.
                    foreach (var (r, shouldEnable) in snap.ModifiedRenderers)
                    {
                        if (r != null)
                            r.enabled = shouldEnable;
                    }
                }

                // --- Lights ---
                if (snap.ModifiedLights != null)
                {
                    foreach (var (l, shouldEnable) in snap.ModifiedLights)
                    {
                        if (l != null)
                            l.enabled = shouldEnable;
                    }
                }

                // --- Audio restoration: mute and volume before enabling ---
                if (snap.ModifiedAudioSources != null)
                {
                    // Only looping sources that were enabled and playing at snapshot time are
                    // restarted. A one-shot source saved as enabled=true, playing=true and
                    // loop=false comes back enabled but silent.
                    foreach (var (a, shouldEnable, shouldPlay, origMute, origVolume) in snap.ModifiedAudioSources)
                    {
                        if (a == null) continue;
                        a.mute = origMute;
                        a.volume = origVolume;
                        a.enabled = shouldEnable;
                        if (shouldEnable && shouldPlay && a.loop) a.Play();
                        audioRestored++;
                    }
                }

                // --- ParticleSystems ---
                if (snap.ModifiedParticleSystems != null)
                {
                    // wasPlaying is the isPlaying-or-isEmitting flag from BuildParticleSnapshot.
                    // Systems that were idle are stopped and cleared.
                    foreach (var (ps, wasPlaying) in snap.ModifiedParticleSystems)
                    {
                        if (ps == null) continue;
                        if (wasPlaying) ps.Play(); else ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }

                // --- Trail renderers: clear stale trails ---
                if (snap.ModifiedTrailRenderers != null)
                {
                    foreach (var trail in snap.ModifiedTrailRenderers)
                    {
                        if (trail != null) trail.Clear();
                    }
                }

                // --- Behaviours: general suppression restore ---
                if (snap.ModifiedBehaviours != null)
                {
                    // Each behaviour gets its saved flag, so one that was off before hiding stays
                    // off.
                    foreach (var (comp, shouldEnable) in snap.ModifiedBehaviours)
                    {
                        if (comp != null)
                            comp.enabled = shouldEnable;
                    }
                }

                // --- Colliders ---
                if (snap.ModifiedColliders != null)
                {
                    // Colliders come back after the body already has its original physics
                    // settings. collidersRestoredCount counts only those set to enabled: three
                    // colliders saved as (true, true, false) log collidersRestored=2.
                    foreach (var (c, shouldEnable) in snap.ModifiedColliders)
                    {
                        if (c == null) continue;
                        c.enabled = shouldEnable;
                        if (shouldEnable) collidersRestoredCount++;
                    }
                }

                // --- PGO ---
                PhysGrabObject pgo = go.GetComponent<PhysGrabObject>();
                // The PhysGrabObject returns to its saved flag only now, after every other
                // component; a missing component is skipped.
                if (pgo != null)
                    pgo.enabled = snap.PgoWasEnabled;

                // --- Final position sync ---
                if (finalPos.HasValue)
                {
                    // The position is written a second time after all components are back. The
                    // velocity is cleared again if the body ended up dynamic, so the item starts
                    // at rest at finalPos.
                    go.transform.position = finalPos.Value;
                    if (rb != null)
                    {
                        rb.position = finalPos.Value;
                        if (!rb.isKinematic)
                        {
                            rb.linearVelocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                        }
                    }
                }
            }
            else
            {
                // Fallback without snapshot: force everything visible and active
                if (finalPos.HasValue)
                    go.transform.position = finalPos.Value;
                // Without a snapshot the original values are unknown. So every child goes to layer
                // 0, Unity's Default layer, and every renderer and collider is enabled, whatever
                // it was before hiding.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                {
                    if (t != null) t.gameObject.layer = 0;
                }
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null) r.enabled = true;
                }
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) continue;
                    c.enabled = true;
                    collidersRestoredCount++;
                }
                Rigidbody rb = go.GetComponent<Rigidbody>();
                // The body is made fully dynamic, with gravity and collisions, and at rest.
                if (rb != null)
                {
                    rb.isKinematic = false;
                    rb.useGravity = true;
                    rb.detectCollisions = true;
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                // Audio is unmuted and enabled but not played. A volume of exactly 0, as left by
                // hide, is raised to 1, while any other volume is kept.
                foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
                {
                    if (a == null) continue;
                    a.mute = false;
                    if (a.volume == 0f) a.volume = 1f;
                    a.enabled = true;
                    audioRestored++;
                }
                // Only behaviours that pass the name filter are re-enabled. Lights, particle
                // systems and the PhysGrabObject are not touched in this branch.
                foreach (Behaviour comp in CollectSuppressibleBehaviours(go))
                {
                    if (comp != null) comp.enabled = true;
                }
            }

            // --- Map marker ---
            bool markerRestored = SetMapMarkerVisible(go, snap, viewID, ownerActor, true, finalPos, MarkerSide(mode), reason);

            // Read after all changes, so the log reports the final physics state.
            Rigidbody afterRb = go.GetComponent<Rigidbody>();
            QuickPocketPlugin.Log.LogDebug(
                "[QP:AudioRestore] viewID=" + viewID + " restored=" + audioRestored);
            QuickPocketPlugin.Log.LogDebug(
                "[QP:RestoreState] viewID=" + viewID + " item=" + itemName +
                " mode=" + mode + " reason=" + reason +
                " collidersRestored=" + collidersRestoredCount +
                " detectCollisions=" + (afterRb != null ? afterRb.detectCollisions.ToString() : "none") +
                " isKinematic=" + (afterRb != null ? afterRb.isKinematic.ToString() : "none") +
                " marker=" + (markerRestored ? "OK" : "SkippedStale"));
        }

        // -------------------------------------------------------------------
        // IsPocketStateConsistent
        // -------------------------------------------------------------------
        internal static bool IsPocketStateConsistent(GameObject go, ComponentSnapshot snap)
        {
            // Returns true only if every recorded object still looks hidden, and the first
            // mismatch returns false. Destroyed entries are skipped, and null arrays are not
            // checked.
            if (go == null || snap == null) return false;

            // Check layers: if any modified transform lost LAYER_IGNORE_RAYCAST -> inconsistent
            if (snap.ModifiedLayers != null)
                foreach (var (t, _) in snap.ModifiedLayers)
                    if (t != null && t.layer != LAYER_IGNORE_RAYCAST) return false;

            // Check renderers: if any modified one is enabled -> inconsistent
            if (snap.ModifiedRenderers != null)
                foreach (var (r, _) in snap.ModifiedRenderers)
                    if (r != null && r.enabled) return false;

            // Check colliders: if any modified one is enabled -> inconsistent
            if (snap.ModifiedColliders != null)
                foreach (var (c, _) in snap.ModifiedColliders)
                    if (c != null && c.enabled) return false;

            // Check lights: if any modified one is enabled -> inconsistent
            if (snap.ModifiedLights != null)
                foreach (var (l, _) in snap.ModifiedLights)
                    if (l != null && l.enabled) return false;

            // Check Rigidbody: if not kinematic with detectCollisions off -> inconsistent
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // Checks the live root body whether or not the snapshot recorded one: any rigidbody
            // that is dynamic or still detects collisions fails.
            if (rb != null && (!rb.isKinematic || rb.detectCollisions))
                return false;

            // Check audio: must stay enabled, stopped, muted and silent
            if (snap.ModifiedAudioSources != null)
                foreach (var (a, _, _, _, _) in snap.ModifiedAudioSources)
                {
                    if (a == null) continue;
                    if (!a.enabled) return false;
                    if (a.isPlaying) return false;
                    if (!a.mute) return false;
                    // There is a small tolerance: a volume of 0.001 still passes, while 0.002
                    // fails.
                    if (a.volume > 0.001f) return false;
                }

            // Check Behaviours: if any modified one is enabled -> inconsistent
            if (snap.ModifiedBehaviours != null)
                foreach (var (comp, _) in snap.ModifiedBehaviours)
                    if (comp != null && comp.enabled) return false;

            // An item with no marker at all counts as hidden; see IsMapMarkerHidden.
            if (!IsMapMarkerHidden(go, snap))
                return false;

            return true;
        }

        // -------------------------------------------------------------------
        // Private helpers
        // -------------------------------------------------------------------

        private static (Collider, bool)[] BuildColliderSnapshot(GameObject go)
        {
            // Each builder collects from the whole hierarchy, inactive children included, and
            // pairs each component with its current enabled flag.
            Collider[] all = go.GetComponentsInChildren<Collider>(true);
            var list = new List<(Collider, bool)>(all.Length);
            foreach (var c in all) { if (c != null) list.Add((c, c.enabled)); }
            return list.ToArray();
        }

        private static (Renderer, bool)[] BuildRendererSnapshot(GameObject go)
        {
            Renderer[] all = go.GetComponentsInChildren<Renderer>(true);
            var list = new List<(Renderer, bool)>(all.Length);
            foreach (var r in all) { if (r != null) list.Add((r, r.enabled)); }
            return list.ToArray();
        }

        /// <summary>
        /// Used by hide when no snapshot is given; SaveSnapshot builds the same array inline.
        /// </summary>
        private static (GameObject, int)[] BuildLayerSnapshot(GameObject go)
        {
            Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
            var list = new (GameObject, int)[transforms.Length];
            for (int i = 0; i < transforms.Length; i++)
            {
                GameObject t = transforms[i].gameObject;
                list[i] = (t, t.layer);
            }
            return list;
        }

        private static (Light, bool)[] BuildLightSnapshot(GameObject go)
        {
            Light[] all = go.GetComponentsInChildren<Light>(true);
            var list = new List<(Light, bool)>(all.Length);
            foreach (var l in all) { if (l != null) list.Add((l, l.enabled)); }
            return list.ToArray();
        }

        /// <summary>
        /// Tuple order is (source, enabled, isPlaying, mute, volume), matching the deconstruction
        /// in restore and in the consistency check.
        /// </summary>
        private static (AudioSource, bool, bool, bool, float)[] BuildAudioSnapshot(GameObject go)
        {
            AudioSource[] all = go.GetComponentsInChildren<AudioSource>(true);
            var list = new List<(AudioSource, bool, bool, bool, float)>(all.Length);
            foreach (var a in all)
            {
                if (a != null) list.Add((a, a.enabled, a.isPlaying, a.mute, a.volume));
            }
            return list.ToArray();
        }

        private static (ParticleSystem, bool)[] BuildParticleSnapshot(GameObject go)
        {
            // A system counts as playing if it is either playing or still emitting.
            ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
            var list = new List<(ParticleSystem, bool)>(all.Length);
            foreach (var ps in all)
            {
                if (ps != null)
                    list.Add((ps, ps.isPlaying || ps.isEmitting));
            }
            return list.ToArray();
        }

        private static (Behaviour, bool)[] BuildSuppressedBehaviourSnapshot(GameObject go)
        {
            // The candidate list is already filtered by name; each entry keeps the enabled flag it
            // has now.
            var candidates = CollectSuppressibleBehaviours(go);
            var list = new List<(Behaviour, bool)>(candidates.Count);
            foreach (var comp in candidates)
            {
                if (comp != null)
                    list.Add((comp, comp.enabled));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Used by both the snapshot builder and the no-snapshot restore, so both see the same set
        /// of behaviours.
        /// </summary>
        private static List<Behaviour> CollectSuppressibleBehaviours(GameObject go)
        {
            var list = new List<Behaviour>();
            foreach (Behaviour comp in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (comp == null) continue;
                // AudioSource would match "Audio" by name but is handled by the mute path instead.
                // Disabling it would fail the enabled check in IsPocketStateConsistent.
                if (comp is AudioSource) continue;
                // The PhysGrabObject has its own flag in the snapshot and is toggled separately.
                if (comp is PhysGrabObject) continue;
                string tn = comp.GetType().Name;
                // PhotonView is matched by type name and never suppressed.
                if (tn == "PhotonView") continue;
                if (IsSuppressibleBehaviourName(tn))
                    list.Add(comp);
            }
            return list;
        }

        private static bool IsSuppressibleBehaviourName(string tn)
        {
            // These are case-insensitive substring tests, so a fragment anywhere in the type name
            // counts; a type named "ValuableGlowPulse" matches "Glow". Every behaviour whose name
            // hits one of these fragments is disabled on hide.
            return Contains(tn, "Map") ||
                   Contains(tn, "Minimap") ||
                   Contains(tn, "Radar") ||
                   Contains(tn, "Discover") ||
                   Contains(tn, "Blip") ||
                   Contains(tn, "Marker") ||
                   Contains(tn, "Tracker") ||
                   Contains(tn, "MapIcon") ||
                   Contains(tn, "ItemIcon") ||
                   Contains(tn, "Projector") ||
                   Contains(tn, "Boombox") ||
                   Contains(tn, "Musical") ||
                   Contains(tn, "Glow") ||
                   Contains(tn, "Flash") ||
                   Contains(tn, "Blink") ||
                   Contains(tn, "Audio") ||
                   Contains(tn, "Sound") ||
                   Contains(tn, "Music") ||
                   Contains(tn, "Speaker") ||
                   Contains(tn, "Loop") ||
                   Contains(tn, "Play") ||
                   Contains(tn, "Damage") ||
                   Contains(tn, "Hurt") ||
                   Contains(tn, "Hit") ||
                   Contains(tn, "Saw") ||
                   Contains(tn, "Blade") ||
                   Contains(tn, "Attack") ||
                   Contains(tn, "Hazard");
        }

        private static bool IsDamageOrHazardBehaviour(Behaviour comp)
        {
            // Uses the same fragments as the damage part of IsSuppressibleBehaviourName, so every
            // damage behaviour is also suppressed. This result only feeds the damageBehaviours
            // count in the hide log.
            if (comp == null) return false;
            string tn = comp.GetType().Name;
            return Contains(tn, "Damage") ||
                   Contains(tn, "Hurt") ||
                   Contains(tn, "Hit") ||
                   Contains(tn, "Saw") ||
                   Contains(tn, "Blade") ||
                   Contains(tn, "Attack") ||
                   Contains(tn, "Hazard");
        }

        /// <summary>
        /// Shows or hides the minimap marker tied to the item, preferring the snapshot's cached
        /// references and falling back to a scene search. The sprite renderer is toggled when
        /// known; otherwise the whole marker GameObject is activated or deactivated. side, reason,
        /// viewID and ownerActor only go to the log.
        /// </summary>
        private static bool SetMapMarkerVisible(
            GameObject go,
            ComponentSnapshot snap,
            int viewID,
            int ownerActor,
            bool visible,
            Vector3? finalPos,
            string side,
            string reason)
        {
            MapValuable marker = snap != null ? snap.MapValuableMarker : null;
            SpriteRenderer spriteRenderer = snap != null ? snap.MapValuableSpriteRenderer : null;

            // The search runs only if the snapshot holds neither reference, as in a hide or
            // restore without a snapshot.
            if (marker == null && spriteRenderer == null)
                FindMapMarker(go, out marker, out spriteRenderer);

            bool found = marker != null || spriteRenderer != null;
            bool changed = false;

            if (!visible)
            {
                if (spriteRenderer != null)
                {
                    spriteRenderer.enabled = false;
                    changed = true;
                }
                else if (marker != null && marker.gameObject != null)
                {
                    marker.gameObject.SetActive(false);
                    changed = true;
                }

                QuickPocketPlugin.Log.LogDebug(
                    "[QP:MapMarkerState] hide actor=" + ownerActor +
                    " viewID=" + viewID +
                    " side=" + side +
                    " found=" + found +
                    " disabled=" + changed +
                    " reason=" + reason);

                // Hide succeeds when the marker was switched off or when the item has no marker at
                // all. It returns false only if a marker was found but neither its sprite renderer
                // nor its GameObject could be changed.
                return changed || !found;
            }

            // Showing the marker requires a final position. Without one the marker stays hidden
            // and the result is false, logged as SkippedStale.
            if (!finalPos.HasValue)
            {
                QuickPocketPlugin.Log.LogDebug(
                    "[QP:MapMarkerState] restore actor=" + ownerActor +
                    " viewID=" + viewID +
                    " finalPos=n/a" +
                    " result=SkippedStale" +
                    " reason=" + reason);
                return false;
            }

            // A marker whose target ValuableObject is gone stays hidden; Unity's null check
            // reports a destroyed target as null.
            if (marker != null && marker.target == null)
            {
                QuickPocketPlugin.Log.LogDebug(
                    "[QP:MapMarkerState] restore actor=" + ownerActor +
                    " viewID=" + viewID +
                    " finalPos=" + finalPos.Value.ToString("F2") +
                    " result=SkippedDestroyed" +
                    " reason=" + reason);
                return false;
            }

            if (spriteRenderer != null)
            {
                spriteRenderer.enabled = true;
                changed = true;
            }
            else if (marker != null && marker.gameObject != null)
            {
                marker.gameObject.SetActive(true);
                changed = true;
            }

            QuickPocketPlugin.Log.LogDebug(
                "[QP:MapMarkerState] restore actor=" + ownerActor +
                " viewID=" + viewID +
                " finalPos=" + finalPos.Value.ToString("F2") +
                " result=" + (changed ? "OK" : "SkippedStale") +
                " reason=" + reason);

            return changed;
        }

        /// <summary>
        /// Maps the mode to a label used only in marker log lines. Modes not listed fall back to
        /// the enum name, e.g. HideMode.Local logs side=Local.
        /// </summary>
        private static string MarkerSide(HideMode mode)
        {
            switch (mode)
            {
                case HideMode.HostHosted: return "Host";
                case HideMode.OwnerAck: return "Owner";
                case HideMode.Remote: return "Observer";
                case HideMode.LateJoin: return "Observer";
                default: return mode.ToString();
            }
        }

        /// <summary>
        /// Same mapping for restore modes; there is no late-join case for restore here.
        /// </summary>
        private static string MarkerSide(RestoreMode mode)
        {
            switch (mode)
            {
                case RestoreMode.HostHosted: return "Host";
                case RestoreMode.OwnerAck: return "Owner";
                case RestoreMode.Remote: return "Observer";
                default: return mode.ToString();
            }
        }

        /// <summary>
        /// Mirrors SetMapMarkerVisible: the sprite renderer's flag decides when it is known.
        /// Otherwise an inactive or missing marker GameObject counts as hidden, and an item with no
        /// marker is hidden by definition.
        /// </summary>
        private static bool IsMapMarkerHidden(GameObject go, ComponentSnapshot snap)
        {
            MapValuable marker = snap != null ? snap.MapValuableMarker : null;
            SpriteRenderer spriteRenderer = snap != null ? snap.MapValuableSpriteRenderer : null;
            if (marker == null && spriteRenderer == null)
                FindMapMarker(go, out marker, out spriteRenderer);

            if (spriteRenderer != null)
                return !spriteRenderer.enabled;

            return marker == null || marker.gameObject == null || !marker.gameObject.activeSelf;
        }

        /// <summary>
        /// Links a marker to the item through MapValuable.target, which must be the item's own
        /// ValuableObject component, so items without one have no marker. FindObjectsByType scans
        /// the whole scene, inactive objects included, on every call, and the first match wins.
        /// </summary>
        private static void FindMapMarker(
            GameObject go,
            out MapValuable marker,
            out SpriteRenderer spriteRenderer)
        {
            marker = null;
            spriteRenderer = null;
            if (go == null) return;

            ValuableObject valuable = go.GetComponent<ValuableObject>();
            if (valuable == null) return;

            MapValuable[] markers = UnityEngine.Object.FindObjectsByType<MapValuable>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < markers.Length; i++)
            {
                if (markers[i] == null || markers[i].target != valuable) continue;
                marker = markers[i];
                spriteRenderer = GetMapValuableSpriteRenderer(marker);
                return;
            }
        }

        /// <summary>
        /// Reads the marker's field named spriteRenderer through HarmonyLib's AccessTools, which
        /// finds fields of any access level. Returns null if the field does not exist or does not
        /// hold a SpriteRenderer.
        /// </summary>
        private static SpriteRenderer GetMapValuableSpriteRenderer(MapValuable marker)
        {
            if (marker == null) return null;
            if (!_mapValuableSpriteRendererChecked)
            {
                _mapValuableSpriteRendererChecked = true;
                _mapValuableSpriteRendererField = AccessTools.Field(typeof(MapValuable), "spriteRenderer");
            }

            return _mapValuableSpriteRendererField != null
                ? _mapValuableSpriteRendererField.GetValue(marker) as SpriteRenderer
                : null;
        }

        /// <summary>
        /// Case-insensitive ordinal substring test; a null source never matches.
        /// </summary>
        private static bool Contains(string source, string value)
        {
            return source != null && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

    }
}
