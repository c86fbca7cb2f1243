/*
 * Postfix on RunManager.ChangeLevel that passes the level change to the current PocketManager, if
 * one exists.
 */
using HarmonyLib;

namespace QuickPocket;

[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class LevelChangePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        PocketManager.Instance?.HandleLevelChange();
    }
}
