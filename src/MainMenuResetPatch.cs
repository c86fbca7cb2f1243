/*
 * Notifies the current PocketManager, if one exists, when the main menu starts.
 */
using HarmonyLib;

namespace QuickPocket;

[HarmonyPatch(typeof(MainMenuOpen), "Start")]
internal static class MainMenuResetPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        PocketManager.Instance?.HandleMainMenu();
    }
}
