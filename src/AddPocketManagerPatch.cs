/*
 * Harmony postfix on PlayerAvatar.Awake that gives the avatar controlled by this client a
 * PocketManager component. In singleplayer every avatar counts as local. In multiplayer the
 * avatar's PhotonView decides: an avatar without one, or one owned by another client, is skipped.
 * The same avatar never gets a second PocketManager. Any exception is logged rather than rethrown,
 * so the game's Awake call is not disturbed.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace QuickPocket;

/// <summary>
/// Adiciona o PocketManager ao PlayerAvatar local apos PlayerAvatar.Awake.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), "Awake")]
internal static class AddPocketManagerPatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerAvatar __instance)
    {
        try
        {
            QuickPocketPlugin.Log.LogInfo(
                $"[QuickPocket] AddPocketManagerPatch: PlayerAvatar.Awake disparado. GO={__instance.gameObject.name}");

            bool isLocal;

            if (!SemiFunc.IsMultiplayer())
            {
                // Singleplayer — there is always exactly one local player.
                isLocal = true;
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Singleplayer — assumindo jogador local.");
            }
            else
            {
                PhotonView photonView = __instance.GetComponent<PhotonView>();

                // With no PhotonView, ownership cannot be determined, so this avatar is left
                // without a PocketManager rather than assumed local.
                if (photonView == null)
                {
                    QuickPocketPlugin.Log.LogInfo("[QuickPocket] PhotonView nulo em Awake — ignorando este avatar.");
                    return;
                }

                QuickPocketPlugin.Log.LogInfo(
                    $"[QuickPocket] PhotonView: ViewID={photonView.ViewID} IsMine={photonView.IsMine}");

                // IsMine is true when this client owns the view, which is what separates the local
                // avatar from copies of other players.
                isLocal = photonView.IsMine;
            }

            if (!isLocal)
            {
                // Remote player's avatar — do not add PocketManager here.
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] Avatar remoto — nao adicionar PocketManager.");
                return;
            }

            // Guard: never add a second PocketManager.
            if (__instance.GetComponent<PocketManager>() != null)
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] PocketManager ja existe neste avatar.");
                return;
            }

            // AddComponent runs the new component's own Awake right away, on the same GameObject
            // as the avatar.
            __instance.gameObject.AddComponent<PocketManager>();
            QuickPocketPlugin.Log.LogInfo(
                "[QuickPocket] PocketManager adicionado com sucesso ao PlayerAvatar local.");
        }
        catch (System.Exception ex)
        {
            // Never let an exception propagate into game code.
            QuickPocketPlugin.Log.LogError(
                $"[QuickPocket] AddPocketManagerPatch EXCECAO: {ex.GetType().Name} — {ex.Message}");
        }
    }
}
