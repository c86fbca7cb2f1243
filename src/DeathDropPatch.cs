using UnityEngine;
using Photon.Pun;
using HarmonyLib;

namespace QuickPocket
{
    /// <summary>
    /// Ejeta os itens do bolso do jogador para o chao no momento da morte,
    /// na posicao onde o jogador morreu.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Death")]
    internal static class DeathDropPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerHealth __instance)
        {
            PhotonView pv = __instance.GetComponent<PhotonView>();
            // A missing PhotonView counts as local, which covers singleplayer. Remote players'
            // deaths never empty this client's pocket.
            if (pv != null && !pv.IsMine) return;

            // The drop uses the position where the player died.
            PocketManager pm = PocketManager.Instance;
            if (pm == null) return;

            pm.HandleDeath(__instance.transform.position);
        }
    }
}
