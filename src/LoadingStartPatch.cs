/*
 * Two postfixes on LoadingUI. When loading starts, a static PocketManager hook is called even if
 * no instance exists. When the level animation completes, the current instance is called if there
 * is one.
 */
using HarmonyLib;

namespace QuickPocket;

[HarmonyPatch(typeof(LoadingUI), "StartLoading")]
internal static class LoadingStartPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        PocketManager.OnLoadingStarted();
    }
}

[HarmonyPatch(typeof(LoadingUI), "LevelAnimationComplete")]
internal static class LoadingAnimCompletePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        PocketManager.Instance?.OnLoadingAnimationComplete();
    }
}
