/*
 * Tests the pocket in a Photon room, where the master holds every pocketed item and clients only
 * ask. A client request carries a nonce, and the client's count and the item's state change only
 * on a reply with the same nonce; a deny or a 5 s timeout leaves them unchanged. The master checks
 * each request, hides or restores the item, publishes each actor's pocketed view IDs as room
 * property QP_ plus the actor number, and answers only the sender. Other clients follow those
 * properties, and the slot limit comes from room properties the master publishes.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace QuickPocket.Tests
{
    /// <summary>This process is actor 1 (the master), 2 (a client) or 3 (an observer); the test plays the others.</summary>
    public class MultiplayerTests : HostTest
    {
        /// <summary>
        /// Builds the room properties a master publishes: its slot limit and whether it opts in to
        /// the host limit.
        /// </summary>
        private static Hashtable HostLimit(int slots = 4, bool use = true) => Data("QP_HostMaxSlots", slots, "QP_UseHostLimit", use);

        /// <summary>
        /// Joins as actor 1, the master, and spawns actor 2's avatar at (2, 0, 0), which host tests
        /// use as the requester and as the take-back spot.
        /// </summary>
        private PlayerAvatar StartAsMaster()
        {
            PhotonNetwork.JoinRoom(1, isMasterClient: true);
            PlayerAvatar master = StartLevel(ownerActor: 1);
            SpawnPlayer(new Vector3(2f, 0f, 0f), ownerActor: 2);
            return master;
        }

        /// <summary>
        /// Joins as client actor 2 into a room already carrying a host limit of 4, so HUD counts
        /// read out of 4.
        /// </summary>
        private PlayerAvatar StartAsClient()
        {
            PhotonNetwork.JoinRoom(2, isMasterClient: false, HostLimit());
            return StartLevel(ownerActor: 2);
        }

        /// <summary>Actor 2 asks this master to pocket the view.</summary>
        private static void RequestPocket(int viewID, int nonce, int sender = 2) =>
            PhotonNetwork.ReceiveEvent(sender, 71, Data("vid", viewID, "nonce", nonce, "item", "Valuable Vase(Clone)"));

        /// <summary>This client presses the key and the master acks.</summary>
        private static void PocketThroughHost(PhysGrabObject item)
        {
            Press(item);
            // Replies as the master with the nonce of the request just sent; view 101 is fixed, so
            // the helper only fits items created with view ID 101.
            PhotonNetwork.ReceiveEvent(1, 72, Data("vid", 101, "nonce", LastSent(71).Content["nonce"], "item", "Valuable Vase(Clone)"));
            EngineLoop.Step();
        }

        [Fact]
        public void RoomLimit_MasterPublishesItOncePerRoom()
        {
            Set(QuickPocketPlugin.HostMaxOverride, 5);
            StartAsMaster();
            Assert.Equal(5, RoomProperty("QP_HostMaxSlots"));
            Assert.Equal(true, RoomProperty("QP_UseHostLimit"));

            // Changing the override after the room was set up, and another actor joining, leave
            // the published 5 untouched.
            Set(QuickPocketPlugin.HostMaxOverride, 2);
            SpawnPlayer(Vector3.one, ownerActor: 3);

            Assert.Equal(5, RoomProperty("QP_HostMaxSlots"));
            Assert.Equal("QuickPocket: 0/5", Hud);
        }

        [Fact]
        public void RoomLimit_ClientWaitsForTheHostLimit()
        {
            PhotonNetwork.JoinRoom(2, isMasterClient: false);
            StartLevel(ownerActor: 2);
            Press(Item("Valuable Vase", viewID: 101));
            // With no host limit in the room yet, the press is held back: the HUD shows the sync
            // message and no request goes out.
            Assert.Equal("QuickPocket: sync... | Sincronizando limite...", Hud);
            Assert.Null(LastSent(71));

            // Once the limit arrives the HUD counts out of 2 with 0 used, so the earlier press was
            // not queued.
            PhotonNetwork.CurrentRoom.SetCustomProperties(HostLimit(slots: 2));
            EngineLoop.Step();

            Assert.StartsWith("QuickPocket: 0/2", Hud);
        }

        [Theory]
        [InlineData(true, true, 2)]
        [InlineData(false, true, 3)]
        [InlineData(true, false, 3)]
        public void RoomLimit_HostLimitOnlyWhenBothOptIn(bool clientOptsIn, bool hostOptsIn, int limit)
        {
            // The host's limit of 2 applies only when both flags are true; otherwise the client
            // keeps its own 3 from the cfg file.
            Set(QuickPocketPlugin.UseHostPocketLimit, clientOptsIn);
            PhotonNetwork.JoinRoom(2, isMasterClient: false, HostLimit(slots: 2, use: hostOptsIn));
            StartLevel(ownerActor: 2);

            Assert.Equal($"QuickPocket: 0/{limit}", Hud);
        }

        [Fact]
        public void ClientPocket_RequestsTheMasterAndCountsTheSlotOnItsAck()
        {
            StartAsClient();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);

            Press(vase);
            SentEvent request = LastSent(71);
            Assert.Equal(ReceiverGroup.MasterClient, request.Receivers);
            Assert.Equal(101, request.Content["vid"]);
            Assert.True(IsVisible(vase));
            // The request goes to the master only, and until the reply the vase stays visible and
            // the slot uncounted.
            Assert.Equal("QuickPocket: 0/4 | Aguarde...", Hud);

            PhotonNetwork.ReceiveEvent(1, 72, Data("vid", 101, "nonce", request.Content["nonce"], "item", "Valuable Vase(Clone)"));
            EngineLoop.Step();

            Assert.True(IsHidden(vase));
            Assert.Equal("QuickPocket: 1/4 | Guardado: Valuable Vase (1/4)", Hud);
        }

        [Fact]
        public void ClientPocket_DenyStaleAckAndTimeoutLeaveTheSlotFree()
        {
            StartAsClient();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            Press(vase);
            // A deny with the matching nonce ends the request with its reason shown and the count
            // still 0.
            PhotonNetwork.ReceiveEvent(1, 73, Data("vid", 101, "nonce", LastSent(71).Content["nonce"], "reason", "LimitReached"));
            EngineLoop.Step();
            Assert.Equal("QuickPocket: 0/4 | Nao foi possivel guardar: LimitReached", Hud);

            Press(vase);
            int nonce = (int)LastSent(71).Content["nonce"];
            // A reply with a different nonce is ignored, so the request is still pending when 5 s
            // pass and the timeout message appears.
            PhotonNetwork.ReceiveEvent(1, 72, Data("vid", 101, "nonce", nonce + 100));
            EngineLoop.StepSeconds(5f);
            Assert.Equal("QuickPocket: 0/4 | Timeout — tente novamente.", Hud);

            // The right nonce arriving after the timeout is ignored as well: the vase stays
            // visible and the slot free.
            PhotonNetwork.ReceiveEvent(1, 72, Data("vid", 101, "nonce", nonce));
            EngineLoop.Step();
            Assert.True(IsVisible(vase));
            Assert.StartsWith("QuickPocket: 0/4", Hud);
        }

        [Fact]
        public void HostPocket_HidesTheItemPublishesAndAcks()
        {
            StartAsMaster();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);

            // Actor 2's request with nonce 7 is handled at once, with no frame step.
            RequestPocket(101, nonce: 7);

            Assert.True(IsHidden(vase));
            Assert.Equal(new[] { 101 }, RoomProperty("QP_2"));
            SentEvent ack = LastSent(72);
            // The ack goes only to the requester and echoes its nonce so the client can match it.
            Assert.Equal(new[] { 2 }, ack.TargetActors);
            Assert.Equal(7, ack.Content["nonce"]);
        }

        [Theory]
        [InlineData("NotFound")]
        [InlineData("AlreadyPocketed")]
        [InlineData("LimitReached")]
        [InlineData("ActorNotFound")]
        [InlineData("LevelChanging")]
        [InlineData("TooLarge")]
        public void HostPocket_DeniesWithTheFirstFailingCheck(string reason)
        {
            StartAsMaster();
            Set(QuickPocketPlugin.HostMaxOverride, 1);
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            Item("Valuable Cup", viewID: 102);
            Item("Valuable Piano", 2f, viewID: 103);
            int viewID = 101, sender = 2;
            // With limit 1, each case trips one check: view 999 does not exist, the master already
            // holds 101, actor 2 already holds 102, actor 3 has no avatar, the level flag is off,
            // or the piano is too large.
            switch (reason)
            {
                case "NotFound": viewID = 999; break;
                case "AlreadyPocketed": RequestPocket(101, nonce: 1, sender: 1); break;
                case "LimitReached": RequestPocket(102, nonce: 1); break;
                case "ActorNotFound": sender = 3; break;
                case "LevelChanging": SemiFunc.InLevel = false; EngineLoop.Step(); break;
                case "TooLarge": viewID = 103; break;
            }

            RequestPocket(viewID, nonce: 9, sender);

            SentEvent deny = LastSent(73);
            Assert.Equal((reason, 9), ((string)deny.Content["reason"], (int)deny.Content["nonce"]));
            Assert.Equal(new[] { sender }, deny.TargetActors);
            // The vase stays visible in every case but AlreadyPocketed, where the master's own
            // earlier request hid it.
            Assert.Equal(reason == "AlreadyPocketed", IsHidden(vase));
        }

        [Fact]
        public void ClientTakeBack_RequestsTheMasterAndRestoresOnItsAck()
        {
            PlayerAvatar player = StartAsClient();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            PocketThroughHost(vase);
            player.transform.position = new Vector3(1f, 0f, 1f);

            // Press with nothing held asks for a take-back; the request carries the client's own x
            // and z, and the item stays hidden until the reply.
            Press(null);
            SentEvent request = LastSent(74);
            Assert.Equal(ReceiverGroup.MasterClient, request.Receivers);
            Assert.Equal((101, 1f, 1f), ((int)request.Content["vid"], (float)request.Content["cpx"], (float)request.Content["cpz"]));
            Assert.True(IsHidden(vase));

            // The ack's px, py and pz decide where the item reappears, here 0.5 above the client.
            PhotonNetwork.ReceiveEvent(1, 75, Data("vid", 101, "nonce", request.Content["nonce"], "px", 1f, "py", 0.5f, "pz", 1f, "item", "Valuable Vase(Clone)"));
            EngineLoop.Step();

            Assert.True(IsVisible(vase));
            Assert.Equal("(1.00, 0.50, 1.00)", vase.transform.position.ToString());
            Assert.Equal("QuickPocket: 0/4 | Retirado: Valuable Vase (0/4)", Hud);
        }

        [Fact]
        public void ClientTakeBack_TimeoutAndDenyKeepTheSlotUnlessTheItemIsGone()
        {
            StartAsClient();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            PocketThroughHost(vase);

            Press(null);
            // After 5 s without an answer the take-back times out but the slot stays counted.
            EngineLoop.StepSeconds(5f);
            Assert.Equal("QuickPocket: 1/4 | Timeout no drop — tente novamente.", Hud);

            Press(null);
            PhotonNetwork.ReceiveEvent(1, 76, Data("vid", 101, "nonce", LastSent(74).Content["nonce"], "reason", "NotHosted"));
            EngineLoop.Step();
            Assert.Equal("QuickPocket: 1/4 | Nao foi possivel retirar: NotHosted", Hud);

            Press(null);
            // Only a deny with clear set frees the slot; the NotHosted deny above kept it at 1/4.
            PhotonNetwork.ReceiveEvent(1, 76, Data("vid", 101, "nonce", LastSent(74).Content["nonce"], "reason", "ItemDestroyed", "clear", true));
            EngineLoop.Step();
            Assert.Equal("QuickPocket: 0/4 | Nao foi possivel retirar: ItemDestroyed", Hud);
        }

        [Fact]
        public void ClientDeath_RestoresItsCopyOfAHostedItemOnTheMastersAck()
        {
            PlayerAvatar player = StartAsClient();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            PocketThroughHost(vase);
            player.transform.position = new Vector3(2f, 0f, -3f);

            // Death sends a take-back request with reason Death instead of restoring at once; the
            // item reappears only on the ack.
            player.GetComponent<PlayerHealth>().Death();
            EngineLoop.Step();
            SentEvent request = LastSent(74);
            Assert.Equal("Death", request.Content["reason"]);
            Assert.True(IsHidden(vase));

            PhotonNetwork.ReceiveEvent(1, 75, Data("vid", 101, "nonce", request.Content["nonce"], "px", 2f, "py", 0.5f, "pz", -3f, "item", "Valuable Vase(Clone)"));
            EngineLoop.Step();

            Assert.True(IsVisible(vase));
            Assert.Equal("(2.00, 0.50, -3.00)", vase.transform.position.ToString());
        }

        [Fact]
        public void HostTakeBack_RestoresNearThePlayersAvatarRepublishesAndAcks()
        {
            StartAsMaster();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            RequestPocket(101, nonce: 1);

            // The client claims (9, 0, 9), but the master restores 0.5 above actor 2's avatar at
            // (2, 0, 0) and sends that spot in the ack.
            PhotonNetwork.ReceiveEvent(2, 74, Data("vid", 101, "nonce", 2, "cpx", 9f, "cpy", 0f, "cpz", 9f));

            Assert.True(IsVisible(vase));
            Assert.Equal("(2.00, 0.50, 0.00)", vase.transform.position.ToString());
            // Taking back the only item removes the QP_2 key altogether.
            Assert.False(PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("QP_2"));
            SentEvent ack = LastSent(75);
            Assert.Equal(new[] { 2 }, ack.TargetActors);
            Assert.Equal((2, 2f, 0.5f, 0f), ((int)ack.Content["nonce"], (float)ack.Content["px"], (float)ack.Content["py"], (float)ack.Content["pz"]));
        }

        [Fact]
        public void HostTakeBack_DeniesWhatItDoesNotHoldAndClearsADestroyedItem()
        {
            StartAsMaster();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            PhotonNetwork.ReceiveEvent(2, 74, Data("vid", 101, "nonce", 1));
            Assert.Equal("NotHosted", LastSent(76).Content["reason"]);

            RequestPocket(101, nonce: 2);
            // Destroying the pocketed object turns the next take-back into a deny with clear set,
            // and the master removes actor 2's property.
            Object.Destroy(vase.gameObject);
            PhotonNetwork.ReceiveEvent(2, 74, Data("vid", 101, "nonce", 3));

            SentEvent deny = LastSent(76);
            Assert.Equal(("ItemDestroyed", true), ((string)deny.Content["reason"], (bool)deny.Content["clear"]));
            Assert.False(PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("QP_2"));
        }

        [Fact]
        public void Observer_HidesAndRestoresTheItemsOfAnotherActorsProperty()
        {
            PhotonNetwork.JoinRoom(3, isMasterClient: false, HostLimit());
            StartLevel(ownerActor: 3);
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);

            // As actor 3, this process only follows QP_2: setting it hides the vase and its
            // marker, and setting it to null restores it.
            PhotonNetwork.CurrentRoom.SetCustomProperties(Data("QP_2", new[] { 101 }));
            Assert.True(IsHidden(vase));
            Assert.False(MarkerShown(vase));

            PhotonNetwork.CurrentRoom.SetCustomProperties(Data("QP_2", null));
            Assert.True(IsVisible(vase));
        }

        [Fact]
        public void Master_RestoresWhatItHostsWhenTheActorEmptiesItsList()
        {
            StartAsMaster();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            RequestPocket(101, nonce: 1);

            // An empty list from actor 2, not a removed key, makes the master restore what it
            // hosts for that actor within 1.5 s.
            PhotonNetwork.CurrentRoom.SetCustomProperties(Data("QP_2", new int[0]));
            EngineLoop.StepSeconds(1.5f);

            Assert.True(IsVisible(vase));
        }

        [Fact]
        public void Observer_JoiningLateHidesWhatTheRoomHoldsAndViewsSpawnedWithinTenSeconds()
        {
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            Hashtable room = HostLimit();
            // These properties exist before this client joins; QP_4 belongs to an actor with no
            // avatar here.
            room["QP_2"] = new[] { 101, 102 };
            room["QP_4"] = new[] { 103 };
            PhotonNetwork.JoinRoom(3, isMasterClient: false, room);
            StartLevel(ownerActor: 3);
            Assert.True(IsHidden(vase));

            // A view listed in QP_2 that spawns 3 s after the start is hidden by the next frame.
            EngineLoop.StepSeconds(3f);
            PhysGrabObject cup = Item("Valuable Cup", viewID: 102);
            EngineLoop.Step();
            Assert.True(IsHidden(cup));

            // At 11 s, view 103, listed under QP_4, stays visible: views spawned after the
            // ten-second window are left alone.
            EngineLoop.StepSeconds(8f);
            PhysGrabObject bowl = Item("Valuable Bowl", viewID: 103);
            EngineLoop.Step();
            Assert.True(IsVisible(bowl));
        }

        [Fact]
        public void PlayerLeft_MasterRestoresTheirItemsNearItselfAndClearsTheirProperty()
        {
            PlayerAvatar master = StartAsMaster();
            PhysGrabObject vase = Item("Valuable Vase", viewID: 101);
            RequestPocket(101, nonce: 1);
            // When actor 2 leaves, its items reappear 0.5 above the master at (1, 0, -1), not near
            // the departed avatar, and QP_2 is removed.
            master.transform.position = new Vector3(1f, 0f, -1f);

            PhotonNetwork.PlayerLeft(2);

            Assert.True(IsVisible(vase));
            Assert.Equal("(1.00, 0.50, -1.00)", vase.transform.position.ToString());
            Assert.False(PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("QP_2"));
        }
    }
}
