/*
 * Tests what happens to the pocket when the local player dies, the level changes, the main menu
 * opens or the room is left. Drops put items 0.5 above the player's position, while turning off
 * DropOnDeath or DropOnLevelChange makes those events empty the pocket and leave the items hidden.
 * Counts are read through PocketCount and the HUD.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace QuickPocket.Tests
{
    public class LifecycleTests : HostTest
    {
        [Fact]
        public void Death_DropsThePocketAboveWhereThePlayerDied()
        {
            PlayerAvatar player = StartLevel();
            PhysGrabObject vase = Item("Valuable Vase");
            PhysGrabObject cup = Item("Valuable Cup");
            Press(vase);
            Press(cup);
            // The player is moved to (3, 0, 3), so the asserted (3.00, 0.50, 3.00) shows both
            // items dropped 0.5 above the death spot.
            player.transform.position = new Vector3(3f, 0f, 3f);

            player.GetComponent<PlayerHealth>().Death();
            EngineLoop.Step();

            foreach (PhysGrabObject item in new[] { vase, cup })
            {
                Assert.True(IsVisible(item));
                Assert.Equal("(3.00, 0.50, 3.00)", item.transform.position.ToString());
            }
            Assert.StartsWith("QuickPocket: 0/3", Hud);
        }

        [Fact]
        public void Death_WithoutDropOnDeathOnlyEmptiesThePocket()
        {
            PlayerAvatar player = StartLevel();
            Set(QuickPocketPlugin.DropOnDeath, false);
            PhysGrabObject vase = Item("Valuable Vase");
            Press(vase);

            player.GetComponent<PlayerHealth>().Death();
            EngineLoop.Step();

            Assert.True(IsHidden(vase));
            Assert.StartsWith("QuickPocket: 0/3", Hud);
        }

        [Fact]
        public void Death_OfAnotherPlayerLeavesThePocket()
        {
            PhotonNetwork.JoinRoom(1, isMasterClient: true);
            StartLevel(ownerActor: 1);
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            Press(vase);

            // Actor 2's avatar dies while this pocket belongs to actor 1, so that death must not
            // touch it, even without a frame step.
            SpawnPlayer(Vector3.one, ownerActor: 2).GetComponent<PlayerHealth>().Death();

            Assert.True(IsHidden(vase));
            Assert.Equal(1, PocketCount);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LevelChange_WarnsDropsAtThePlayerAndEmptiesThePocket(bool loadingStarted)
        {
            StartLevel();
            PhysGrabObject vase = Item("Valuable Vase");
            Press(vase);
            // The drop happens whether or not loading has already started when ChangeLevel runs.
            if (loadingStarted) Loading.StartLoading();

            new GameObject("Run Manager").AddComponent<RunManager>().ChangeLevel();

            // ChangeLevel logs the count, drops at the player standing at the origin and empties
            // the pocket with no frame step in between.
            Assert.True(Logged("[QuickPocket] Fase mudando com 1 item(s) no bolso."));
            Assert.True(IsVisible(vase));
            Assert.Equal("(0.00, 0.50, 0.00)", vase.transform.position.ToString());
            Assert.Equal(0, PocketCount);
        }

        [Fact]
        public void LevelChange_WithoutDropOnLevelChangeOnlyEmptiesThePocket()
        {
            StartLevel();
            Set(QuickPocketPlugin.DropOnLevelChange, false);
            PhysGrabObject vase = Item("Valuable Vase");
            Press(vase);

            new GameObject("Run Manager").AddComponent<RunManager>().ChangeLevel();

            Assert.True(IsHidden(vase));
            Assert.Equal(0, PocketCount);
        }

        [Fact]
        public void MainMenu_ClearsAllPocketState()
        {
            StartLevel();
            Press(Item("Valuable Vase"));

            // Adding a MainMenuOpen component and stepping one frame is enough to clear the count
            // and the HUD.
            new GameObject("Main Menu").AddComponent<MainMenuOpen>();
            EngineLoop.Step();

            Assert.Equal(0, PocketCount);
            Assert.Equal("", Hud);
        }

        [Fact]
        public void LeavingTheRoom_ClearsAllPocketState()
        {
            PhotonNetwork.JoinRoom(1, isMasterClient: true);
            StartLevel(ownerActor: 1);
            Press(Item("Valuable Vase", viewID: 101));
            // The pocketed view is published as room property QP_1, keyed by this actor's number,
            // before the room is left.
            Assert.Equal(new[] { 101 }, RoomProperty("QP_1"));

            PhotonNetwork.LeaveRoom();
            EngineLoop.Step();

            Assert.Equal(0, PocketCount);
            Assert.Equal("", Hud);
        }
    }
}
