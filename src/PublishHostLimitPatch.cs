/*
 * On every PlayerAvatar.Awake, the master client, or a singleplayer session that has a Photon
 * room, writes its pocket slot limit and its use-host-limit flag into the room's custom
 * properties. Only the first write in a room takes effect, and exceptions are logged rather than
 * rethrown.
 */
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using System;

namespace QuickPocket;

/// <summary>
/// Publica os valores do host na CustomProperties da sala quando o
/// PlayerAvatar do host executa Awake.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), "Awake")]
internal static class PublishHostLimitPatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerAvatar __instance)
    {
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // Room properties exist only inside a Photon room, so with no room there is nowhere to
            // publish.
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            // Evitar sobrescrever se já foi publicado nesta sessão.
            if (PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("QP_HostMaxSlots"))
            {
                return;
            }

            Hashtable props = new Hashtable
            {
                { "QP_HostMaxSlots", Mathf.Clamp(QuickPocketPlugin.HostMaxOverride.Value, 1, 8) },
                { "QP_UseHostLimit", QuickPocketPlugin.UseHostPocketLimit.Value }
            };

            PhotonNetwork.CurrentRoom.SetCustomProperties(props);

            QuickPocketPlugin.Log.LogInfo(
                $"[QuickPocket] Host publicou limite: HostMaxOverride={QuickPocketPlugin.HostMaxOverride.Value} " +
                $"UseHostLimit={QuickPocketPlugin.UseHostPocketLimit.Value}");
        }
        catch (Exception ex)
        {
            QuickPocketPlugin.Log.LogError(
                $"[QuickPocket] PublishHostLimitPatch EXCECAO: {ex.GetType().Name} — {ex.Message}");
        }
    }
}
