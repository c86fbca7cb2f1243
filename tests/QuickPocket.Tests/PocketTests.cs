/*
 * Tests the local pocket: pocketing the held item, the rules that refuse it, the size measure
 * behind TooLarge, the joke picked for oversized items, and taking the last item back at a checked
 * drop spot. Press(item) pockets that item and Press(null) takes one back. The drop search first
 * tries (0, 0.2, 1.2), ahead of a player at the origin, logs the gate that rejects it, and then
 * uses another spot. A dropped item that moves away before it is confirmed is hidden again.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace QuickPocket.Tests
{
    /// <summary>A behaviour whose type name marks the item as dangerous.</summary>
    public class HurtCollider : Behaviour { }

    public class PocketTests : HostTest
    {
        [Fact]
        public void Pocket_HidesTheHeldItemAndCountsTheSlot()
        {
            StartLevel();
            PhysGrabObject item = Item("Valuable Vase");
            AudioSource audio = item.gameObject.AddComponent<AudioSource>();
            audio.Play();
            Light light = item.gameObject.AddComponent<Light>();

            Press(item);

            Assert.True(IsHidden(item));
            // Pocketing disables the PhysGrabObject itself and its light, and mutes, zeroes and
            // stops audio that was playing.
            Assert.False(item.enabled);
            Assert.False(light.enabled);
            Assert.True(audio.mute);
            Assert.Equal(0f, audio.volume);
            Assert.False(audio.isPlaying);
            Assert.False(MarkerShown(item));
            Assert.Equal("QuickPocket: 1/3 | Guardado: Valuable Vase (1/3)", Hud);
        }

        [Theory]
        [InlineData("gun", "Armas nao cabem no bolso.")]
        [InlineData("melee", "Armas nao cabem no bolso.")]
        [InlineData("grenade", "Armas nao cabem no bolso.")]
        [InlineData("melee type", "Armas nao cabem no bolso.")]
        [InlineData("drone", "Drones nao cabem no bolso.")]
        [InlineData("orb", "Orbs bloqueados nas configs.")]
        [InlineData("enemy", "Isso e um inimigo, nao um item.")]
        [InlineData("on an enemy", "Esse item esta preso a um inimigo.")]
        [InlineData("on the player", "Nao cabe gente viva no bolso.")]
        [InlineData("Player Tumble", "Esse ai ainda tem CPF.")]
        [InlineData("Player Death Head", "Cabeca de jogador fica fora do bolso.")]
        [InlineData("Door", "Isso e parte do nivel, nao um item.")]
        [InlineData("Upgrade", "Upgrades ficam no lugar.")]
        [InlineData("Deployable", "Deployables ficam no lugar.")]
        [InlineData("Saw", "Esse item nao pode ser guardado.")]
        [InlineData("hurt component", "Esse item nao pode ser guardado.")]
        public void Pocket_RefusesWhatTheRulesBlock(string what, string message)
        {
            PlayerAvatar player = StartLevel();
            Set(QuickPocketPlugin.AllowOrbs, false);
            // Cases written with a capital letter become the item's name, so those rules work on
            // the name alone; the rest use a neutral name plus the flag, component or parent set
            // below.
            PhysGrabObject item = Item(char.IsUpper(what[0]) ? "Valuable " + what : "Valuable Thing");
            switch (what)
            {
                case "gun": item.isGun = true; break;
                case "melee": item.isMelee = true; break;
                case "grenade": item.gameObject.AddComponent<ItemAttributes>().itemType = ItemTypeIds.GRENADE; break;
                case "melee type": item.gameObject.AddComponent<ItemAttributes>().itemType = ItemTypeIds.MELEE; break;
                case "drone": item.gameObject.AddComponent<ItemAttributes>().itemType = ItemTypeIds.DRONE; break;
                case "orb": item.gameObject.AddComponent<ItemAttributes>().itemType = ItemTypeIds.ORB; break;
                case "enemy": item.isEnemy = true; item.gameObject.AddComponent<ItemAttributes>().itemType = 99; break;
                case "on an enemy": item.transform.parent = new GameObject("Enemy").AddComponent<EnemyParent>().transform; break;
                case "on the player": item.transform.parent = player.transform; break;
                case "hurt component": item.gameObject.AddComponent<HurtCollider>(); break;
            }

            Press(item);

            Assert.True(IsVisible(item));
            Assert.Equal("QuickPocket: 0/3 | " + message, Hud);
        }

        [Fact]
        public void Pocket_RestrictionSettingsAllowBlockedKinds()
        {
            StartLevel();
            // With both settings on, a gun and an item under an EnemyParent, each refused in the
            // previous test, are pocketed.
            Set(QuickPocketPlugin.AllowWeapons, true);
            Set(QuickPocketPlugin.AllowEnemyItems, true);
            PhysGrabObject gun = Item("Valuable Pistol");
            gun.isGun = true;
            PhysGrabObject onEnemy = Item("Valuable Thing");
            onEnemy.transform.parent = new GameObject("Enemy").AddComponent<EnemyParent>().transform;

            Press(gun);
            Press(onEnemy);

            Assert.True(IsHidden(gun));
            Assert.True(IsHidden(onEnemy));
        }

        [Fact]
        public void Eligibility_SizeFallsBackFromDimensionsToCollidersRenderersAndScale()
        {
            // Evaluate measures first from the item's own dimension fields, and a rejection
            // reports the measured size, here equal to MaxItemBoundsSize.
            PhysGrabObject dims = Item("Tall");
            dims.itemHeightY = 1.25f;   // the limit itself is too large
            EligibilityInfo byDims = EligibilityChecker.Evaluate(dims);
            Assert.Equal(("TooLarge", 1.25f), (byDims.RejectReason, byDims.RejectedMaxDim));

            // With every dimension zero the measure falls back to colliders, counting the child
            // collider 0.5 to the side and skipping the 5-unit trigger, whose size would otherwise
            // decide the result.
            PhysGrabObject colliders = Flat("Colliders");
            GameObject part = new GameObject("Part");
            part.transform.parent = colliders.transform;
            part.transform.position = colliders.transform.position + new Vector3(0.5f, 0f, 0f);
            part.AddComponent<Collider>().size = Vector3.one * 0.3f;
            Collider trigger = colliders.gameObject.AddComponent<Collider>();
            trigger.size = Vector3.one * 5f;
            trigger.isTrigger = true;
            EligibilityInfo byColliders = EligibilityChecker.Evaluate(colliders);
            Assert.True(byColliders.Eligible);
            // RejectedMaxDim holds the measured size even for an eligible item: 0.8 here, under
            // 1.25.
            Assert.Equal(0.8f, byColliders.RejectedMaxDim, 3);

            PhysGrabObject renderers = Flat("Renderers");
            // With the collider off, the renderer's 1.4 bounds are used.
            renderers.GetComponent<Collider>().enabled = false;
            renderers.GetComponent<Renderer>().size = new Vector3(1.4f, 0.2f, 0.2f);
            Assert.Equal(1.4f, EligibilityChecker.Evaluate(renderers).RejectedMaxDim, 3);

            PhysGrabObject scale = Flat("Scale");
            // With both off only localScale remains; its largest axis, 2, is over the limit.
            scale.GetComponent<Collider>().enabled = false;
            scale.GetComponent<Renderer>().enabled = false;
            scale.transform.localScale = new Vector3(1f, 2f, 1f);
            EligibilityInfo byScale = EligibilityChecker.Evaluate(scale);
            Assert.Equal(("TooLarge", 2f), (byScale.RejectReason, byScale.RejectedMaxDim));
        }

        /// <summary>
        /// Zeroes the three dimension fields so Evaluate must move on to the next source of size.
        /// </summary>
        private static PhysGrabObject Flat(string name)
        {
            PhysGrabObject item = Item(name);
            item.itemWidthX = item.itemHeightY = item.itemLengthZ = 0f;
            return item;
        }

        [Fact]
        public void TooLarge_JokeComesFromTheBandOfTheSizeRatio()
        {
            StartLevel();
            // The ratio 1.6 lies in the medium band, so the HUD must show one entry of the _medium
            // pool.
            PhysGrabObject big = Item("Valuable Piano", 2f);   // 2 / 1.25 = 1.6

            Press(big);

            Assert.True(IsVisible(big));
            Assert.Contains(Pool("_medium"), m => Hud == "QuickPocket: 0/3 | " + m);
            // The cases mark the band edges: below 1.5 is light, 1.5 up to below 3 medium, 3 or
            // more heavy.
            foreach ((float ratio, string pool) in new[] { (1f, "_light"), (1.49f, "_light"), (1.5f, "_medium"), (2.99f, "_medium"), (3f, "_heavy") })
                Assert.Contains(FunnyMessages.GetTooLargeMessage(ratio), Pool(pool));
        }

        /// <summary>
        /// Reads a private static string array of FunnyMessages by field name through reflection.
        /// </summary>
        private static string[] Pool(string name) =>
            (string[])typeof(FunnyMessages).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void Pocket_RefusesDuplicatesAFullPocketAndPressesInTheCooldown()
        {
            StartLevel();
            // With AllowDuplicates off, a second item with the same name is refused and stays
            // visible.
            Set(QuickPocketPlugin.AllowDuplicates, false);
            Press(Item("Valuable Vase"));
            PhysGrabObject twin = Item("Valuable Vase");
            Press(twin);
            Assert.True(IsVisible(twin));
            Assert.Equal("QuickPocket: 1/3 | Ja tem um desse no bolso.", Hud);

            Press(Item("Valuable Cup"));
            Press(Item("Valuable Bowl"));
            PhysGrabObject fourth = Item("Valuable Plate");
            // The fourth is pressed by hand so that the next press can follow just one frame
            // later.
            SemiFunc.HeldObject = fourth;
            Input.PressKey(PocketKey);
            EngineLoop.Step();
            Assert.True(IsVisible(fourth));
            Assert.Equal("QuickPocket: 3/3 | Bolso cheio! (3/3)", Hud);

            Input.PressKey(PocketKey);   // the next frame: the refusal started the cooldown too
            EngineLoop.Step();
            Assert.Equal("QuickPocket: 3/3 | Aguarde...", Hud);
        }

        [Fact]
        public void TakeBack_RestoresTheLastItemAtASafeSpotAndFreesTheSlot()
        {
            StartLevel();
            PhysGrabObject first = Item("Valuable Cup");
            PhysGrabObject last = Item("Valuable Vase");
            Press(first);
            Press(last);

            // Take-back is last in, first out: the vase pocketed second comes back and the cup
            // stays hidden.
            Press(null);

            Assert.True(IsHidden(first));
            Assert.True(IsVisible(last));
            Assert.True(MarkerShown(last));
            // The spot is 1.2 ahead of the player at the origin along +z, at height 0.2.
            Assert.Equal("(0.00, 0.20, 1.20)", last.transform.position.ToString());
            Assert.Equal("QuickPocket: 1/3 | Retirado: Valuable Vase (1/3)", Hud);
        }

        [Theory]
        [InlineData("GATE1 result=FAIL reason=NoFloor")]
        [InlineData("GATE1b result=FAIL reason=TooSteep")]
        [InlineData("GATE2 result=FAIL reason=FloorDelta")]
        [InlineData("GATE4 result=FAIL reason=SphereFull blocker=Post")]
        [InlineData("GATE5 result=FAIL reason=LowCeiling")]
        [InlineData("GATE6 result=FAIL reason=WallBlocked")]
        public void TakeBack_EachGateOfTheDropSearchRejectsTheSpotAhead(string gate)
        {
            // NoFloor and FloorDelta need a level without its default floor, so a shorter floor is
            // built and StartLevel gets floor: false.
            bool edge = gate.Contains("NoFloor") || gate.Contains("FloorDelta");
            // Ahead of the player (+z) the floor ends at z = 0.5, or something stands at the spot.
            if (edge) Box("Floor", new Vector3(0f, -0.5f, -4.75f), new Vector3(20f, 1f, 10.5f));
            // The pit's top lies 2 below the main floor past z = 0.5; the ramp sits on the spot;
            // the post stands 0.25 to 0.45 to the side; the shelf spans 0.65 to 0.95 above; the
            // wall spans z 0.55 to 0.65, between player and spot.
            if (gate.Contains("FloorDelta")) Box("Pit", new Vector3(0f, -2.5f, 5.25f), new Vector3(20f, 1f, 9.5f));
            if (gate.Contains("TooSteep")) Box("Ramp", new Vector3(0f, 0.1f, 1.2f), new Vector3(0.6f, 0.1f, 0.6f), 50f);
            if (gate.Contains("SphereFull")) Box("Post", new Vector3(0.35f, 0.5f, 1.2f), new Vector3(0.2f, 1f, 0.2f));
            if (gate.Contains("LowCeiling")) Box("Shelf", new Vector3(0f, 0.8f, 1.2f), new Vector3(0.6f, 0.3f, 0.6f));
            if (gate.Contains("WallBlocked")) Box("Wall", new Vector3(0f, 0.7f, 0.6f), new Vector3(0.4f, 0.2f, 0.1f));
            StartLevel(floor: !edge);
            PhysGrabObject item = Item("Valuable Vase");
            Press(item);

            Press(null);

            // ang=0 is the spot straight ahead; once its gate fails the item is still dropped,
            // only somewhere else.
            Assert.True(Logged("[QP:SafeDrop] ang=0 gate=" + gate));
            Assert.True(IsVisible(item));
            Assert.NotEqual("(0.00, 0.20, 1.20)", item.transform.position.ToString());
        }

        [Fact]
        public void TakeBack_SphereTestIgnoresRoomVolumesAndThePlayersOwnColliders()
        {
            // Boxes where the Post case stood, one on the RoomVolume layer and one parented to the
            // player, do not stop the spot ahead.
            Box("Room Volume", new Vector3(0.35f, 0.3f, 1.2f), Vector3.one * 0.2f).layer = LayerMask.NameToLayer("RoomVolume");
            PlayerAvatar player = StartLevel();
            Box("Hand", new Vector3(-0.35f, 0.3f, 1.2f), Vector3.one * 0.2f).transform.parent = player.transform;
            PhysGrabObject item = Item("Valuable Vase");
            Press(item);

            Press(null);

            Assert.Equal("(0.00, 0.20, 1.20)", item.transform.position.ToString());
        }

        [Fact]
        public void TakeBack_RefusedWhileGrabbingOrWithNoSafeSpotKeepsTheItemPocketed()
        {
            // A 1-unit floor ends at z = 0.5, so the spot ahead has no floor and the search finds
            // none elsewhere either.
            Box("Floor", new Vector3(0f, -0.5f, 0f), Vector3.one);
            StartLevel(floor: false);
            PhysGrabObject item = Item("Valuable Vase");
            Press(item);

            // Holding mouse button 0 refuses the take-back and keeps the count at 1.
            Input.SetMouseButton(0, true);
            Press(null);
            Assert.Equal("QuickPocket: 1/3 | Solte o botao de grab antes de retirar.", Hud);

            Input.SetMouseButton(0, false);
            Press(null);
            Assert.True(IsHidden(item));
            Assert.Equal("QuickPocket: 1/3 | Sem espaco para soltar aqui.", Hud);
        }

        [Fact]
        public void TakeBack_ReHidesAnItemThatMovedAwayBeforeTheConfirm()
        {
            StartLevel();
            PhysGrabObject item = Item("Valuable Vase");
            Press(item);
            // With nothing held, the key press takes the item back instead of pocketing.
            SemiFunc.HeldObject = null;
            Input.PressKey(PocketKey);
            EngineLoop.Step();
            Assert.True(IsVisible(item));

            item.transform.position = new Vector3(0f, -8f, 1.2f);   // fell through the floor
            // Moved below the floor, the item is hidden again within 0.5 s, the slot stays counted
            // and the failure message shows.
            EngineLoop.StepSeconds(0.5f);

            Assert.True(IsHidden(item));
            Assert.Equal("QuickPocket: 1/3 | Drop falhou. Tente em outro lugar.", Hud);
        }
    }
}
