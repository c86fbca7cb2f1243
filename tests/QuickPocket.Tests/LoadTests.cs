/*
 * Checks plugin start-up: config binding, the compatibility check and its log, the Harmony
 * postfixes the plugin owns, values read and clamped from the cfg file, and which avatars get a
 * PocketManager.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace QuickPocket.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void Load_BindsConfigsPassesCompatAndAppliesEveryPatch()
        {
            Assert.NotNull(QuickPocketPlugin.Instance);
            Assert.NotNull(QuickPocketPlugin.DropOnLevelChange);
            Assert.True(RepoCompat.IsCompatible);
            Assert.Contains(LoadLog, l => l.Contains("RepoCompat OK"));
            Assert.DoesNotContain(LoadLog, l => l.Contains("Compat warning"));

            (System.Type type, string method, int postfixes)[] patched =
            {
                (typeof(PlayerAvatar), "Awake", 2), (typeof(PlayerHealth), "Death", 1),
                (typeof(RunManager), "ChangeLevel", 1), (typeof(MainMenuOpen), "Start", 1),
                (typeof(LoadingUI), "StartLoading", 1), (typeof(LoadingUI), "LevelAnimationComplete", 1)
            };
            // Only postfixes owned by PluginGuid are counted, so other patches on the same method
            // do not change the result; PlayerAvatar.Awake expects two.
            foreach (var (type, method, postfixes) in patched)
            {
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
                Assert.Equal(postfixes, info.Postfixes.Count(p => p.owner == PluginGuid));
            }
        }

        [Fact]
        public void Settings_CfgFileValuesReplaceDefaultsAndRangesClamp()
        {
            // Key J and 3 slots come from the cfg file; cooldown 0 is raised to 0.1 and fade 30
            // lowered to 10 by their ranges, while MaxItemBoundsSize keeps its 1.25 default.
            Assert.Equal(KeyCode.J, QuickPocketPlugin.PocketKey.Value.MainKey);
            Assert.Equal(3, QuickPocketPlugin.MaxPocketSlots.Value);
            Assert.Equal(0.1f, QuickPocketPlugin.PocketCooldown.Value);   // 0 in the file
            Assert.Equal(10f, QuickPocketPlugin.HudFadeSeconds.Value);    // 30 in the file
            Assert.Equal(1.25f, QuickPocketPlugin.MaxItemBoundsSize.Value); // not in the file

            StartLevel();
            Assert.Equal("QuickPocket: 0/3", Hud);
        }

        [Fact]
        public void PocketAttached_LocalAvatarGetsOneRemoteNone()
        {
            PhotonNetwork.JoinRoom(1, isMasterClient: true);
            PlayerAvatar local = SpawnPlayer(Vector3.zero, ownerActor: 1);
            PlayerAvatar remote = SpawnPlayer(Vector3.one, ownerActor: 2);

            // This process is actor 1, so only the avatar owned by actor 1 gets a PocketManager,
            // and that one is PocketManager.Instance.
            Assert.Single(Object.FindObjectsByType<PocketManager>(FindObjectsSortMode.None));
            Assert.NotNull(local.GetComponent<PocketManager>());
            Assert.Null(remote.GetComponent<PocketManager>());
            Assert.Same(local.GetComponent<PocketManager>(), PocketManager.Instance);
        }

        [Fact]
        public void PocketAttached_SkipsAnOnlineAvatarWithoutView()
        {
            PhotonNetwork.JoinRoom(1, isMasterClient: false);
            // SpawnPlayer with no owner actor in an online room gives an avatar without a
            // PhotonView, which Awake logs and skips.
            PlayerAvatar avatar = SpawnPlayer(Vector3.zero);

            Assert.Null(avatar.GetComponent<PocketManager>());
            Assert.True(Logged("PhotonView nulo em Awake"));
        }
    }
}
