// Issue: grow pots, equipping, pouring and storing SuperGrow (J8-J12).
using Xunit;

namespace SuperGrow.Tests
{
    /// <summary>
    /// Most tests start their own TestGame and load Main with game.Main(), so supergrow is already
    /// registered before pots are placed from the content's pot prefab and poured into.
    /// </summary>
    public class GrowPotTests
    {
        /// <summary>
        /// The pot's allowed additives as IDs, for comparing with string arrays; Select throws on a
        /// null list, so call it only while AllowedAdditives is set.
        /// </summary>
        private static string[] Allowed(GrowContainer pot) => ((AdditiveDefinition[])pot.AllowedAdditives).Select(a => a.ID).ToArray();

        /// <summary>
        /// Pours one unit of the additive through the pour prefab of a freshly equipped copy of its
        /// equippable, so a SuperGrow pour uses the prefab swapped in at equip; returns whether the
        /// pour succeeded and gives the refusal reason.
        /// </summary>
        private static bool Pour(GrowContainer pot, AdditiveDefinition additive, out string reason) =>
            new GrowContainerPourTask(pot, new ItemInstance(additive, 1), TestGame.Equip(additive).PourablePrefab).Pour(out reason);

        /// <summary>
        /// PlacePot already ran InitializeGridItem once, so supergrow follows the three base
        /// additives in the list.
        /// </summary>
        [Fact]
        public void APotAllowsSuperGrowOnce_AndANullListStillAllowsEveryAdditive()
        {
            using var game = new TestGame();
            game.Main();
            var pot = game.PlacePot();
            Assert.Equal(new[] { "pgr", "speedgrow", "fertilizer", "supergrow" }, Allowed(pot));
            // A second InitializeGridItem must not append supergrow again: the count stays at 4.
            pot.InitializeGridItem();
            Assert.Equal(4, pot.AllowedAdditives.Length);

            // A null list is kept null rather than replaced by a one-item list, and pgr is still
            // accepted.
            pot.AllowedAdditives = null;
            pot.InitializeGridItem();
            Assert.Null(pot.AllowedAdditives);
            Assert.True(pot.CanApplyAdditive(game.Content.Pgr, out _));
        }

        /// <summary>
        /// With only acid in the registry, supergrow never exists, so the pot keeps its three base
        /// entries.
        /// </summary>
        [Fact]
        public void BeforeSuperGrowIsRegistered_APotsListStaysAsItIs()
        {
            using var game = new TestGame();
            game.RegistryOnly(game.Content.Acid);
            Assert.Equal(new[] { "pgr", "speedgrow", "fertilizer" }, Allowed(game.PlacePot()));
        }

        [Fact]
        public void APotWithSuperGrowRefusesTheBaseAdditives_AndItsPlantGetsTheSettingsEffects()
        {
            // TestGame writes these lines under [SuperGrow] before the session starts; after a
            // SuperGrow pour the plant's growth progress, yield multiplier and quality change are
            // exactly 0.75, 2 and -0.5.
            using var game = new TestGame("InstantGrowth = 0.75\nYieldMultiplier = 2\nQualityChange = -0.5\n");
            game.Main();
            var pot = game.PlacePot();
            Assert.True(Pour(pot, TestGame.SuperGrow, out _));
            Assert.Equal((0.75f, 2f, -0.5f), (pot.Plant.GrowthProgress, pot.Plant.YieldMultiplier, pot.Plant.QualityChange));
            // Each base additive is refused with the SuperGrow-specific reason, and only supergrow
            // is recorded as applied.
            foreach (var additive in new[] { game.Content.Pgr, game.Content.SpeedGrow, game.Content.Fertilizer })
            {
                Assert.False(pot.CanApplyAdditive(additive, out string reason));
                Assert.Equal("Already contains SuperGrow", reason);
            }
            Assert.Equal(new[] { "supergrow" }, pot.AppliedAdditives);
        }

        /// <summary>
        /// Pgr then refuses a second pgr with the game's own reason, yet SuperGrow can still be
        /// poured on top of pgr, and afterwards it refuses itself with that same reason.
        /// </summary>
        [Fact]
        public void APotWithoutSuperGrow_LeavesEveryAdditiveToTheGamesOwnCheck()
        {
            using var game = new TestGame();
            game.Main();
            var pot = game.PlacePot();
            Assert.True(Pour(pot, game.Content.Pgr, out _));
            Assert.False(pot.CanApplyAdditive(game.Content.Pgr, out string reason));
            Assert.Equal("Already applied", reason);
            Assert.True(Pour(pot, TestGame.SuperGrow, out _));
            Assert.False(pot.CanApplyAdditive(TestGame.SuperGrow, out reason));
            Assert.Equal("Already applied", reason);
        }

        /// <summary>
        /// The held bottle shows the SuperGrow label and lid, while its pour prefab is a separate
        /// copy hidden with HideAndDontSave and tinted purple in both liquid and particle start
        /// colour, with supergrow_bottle as trash.
        /// </summary>
        [Fact]
        public void EquippingSuperGrow_ReskinsTheBottleAndSwapsInOneCachedHiddenPourPrefab()
        {
            using var game = new TestGame();
            game.Main();
            var basePour = ((Equippable_Additive)game.Content.Pgr.Equippable).PourablePrefab;
            var held = TestGame.Equip(TestGame.SuperGrow);
            Assert.True(TestGame.ShowsSuperGrow(held.gameObject));
            var pour = held.PourablePrefab;
            Assert.NotSame(basePour, pour);
            Assert.Equal(HideFlags.HideAndDontSave, pour.gameObject.hideFlags);
            var purple = new Color(0.4f, 0.2f, 0.6f, 1f);
            Assert.Equal((purple, purple), (pour.GetComponent<PourableAdditive>().LiquidColor, pour.GetComponentsInChildren<ParticleSystem>(true).Single().main.startColor));
            Assert.Equal("supergrow_bottle", pour.TrashItem.ID);
            // Equipping SuperGrow again returns the same copy, so it is cached rather than made
            // per equip.
            Assert.Same(pour, TestGame.Equip(TestGame.SuperGrow).PourablePrefab);

            // Equipping pgr after SuperGrow keeps pgr's own prefab and a plain bottle.
            var pgr = TestGame.Equip(game.Content.Pgr);
            Assert.Same(basePour, pgr.PourablePrefab);
            Assert.False(TestGame.ShowsSuperGrow(pgr.gameObject));
        }

        /// <summary>
        /// One renderer whose name holds both Label and Lid: after equip, its material gets the
        /// SuperGrow label texture on both mainTexture and _BaseMap and keeps a white colour, not
        /// the purple lid tint that ShowsSuperGrow looks for.
        /// </summary>
        [Fact]
        public void ARendererNamedBothLabelAndLid_GetsTheLabelTextureOnly()
        {
            using var game = new TestGame();
            game.Main();
            var go = new GameObject("Equippable_Additive");
            var part = new GameObject("LabelLid");
            part.transform.SetParent(go.transform, false);
            part.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material("Bottle", "_BaseMap", "_BaseColor") };
            go.AddComponent<Equippable_Additive>().Equip(new ItemInstance(TestGame.SuperGrow, 1));

            var material = part.GetComponent<MeshRenderer>().sharedMaterials[0];
            Assert.Equal(("SuperGrow_Label", "SuperGrow_Label"), (material.mainTexture.name, material.GetTexture("_BaseMap").name));
            Assert.Equal(new Color(1f, 1f, 1f, 1f), material.color);
        }

        /// <summary>
        /// Trash appears in creation order: the SuperGrow pour leaves supergrow_bottle with the
        /// SuperGrow look, while the pgr pour leaves plain pgr trash.
        /// </summary>
        [Fact]
        public void PouringSuperGrowLeavesASuperGrowBottle_OtherTrashStaysAsItIs()
        {
            using var game = new TestGame();
            var main = game.Main();
            Assert.True(Pour(game.PlacePot(), TestGame.SuperGrow, out _));
            Assert.True(Pour(game.PlacePot(), game.Content.Pgr, out _));
            // A trash request that no pour makes stays plain, giving the third entry.
            main.TrashManager.CreateTrashItemInternal("pgr", default);

            var trash = main.TrashManager.TrashItems;
            Assert.Equal(new[] { "supergrow_bottle", "pgr", "pgr" }, trash.Select(t => t.ID));
            Assert.Equal(new[] { true, false, false }, trash.Select(t => TestGame.ShowsSuperGrow(t.gameObject)));
        }

        /// <summary>
        /// The three SuperGrow in the inventory let both pours remove one each, so the quantity
        /// ends at 1.
        /// </summary>
        [Fact]
        public void APourOfSuperGrowReskinsOnlyTheTrashItsRemoveItemMakes()
        {
            using var game = new TestGame();
            var main = game.Main();
            main.Inventory.Items.Add(new ItemInstance(TestGame.SuperGrow, 3));
            var plainPour = ((Equippable_Additive)game.Content.Pgr.Equippable).PourablePrefab;
            var noTrashPour = Object.Instantiate(plainPour.gameObject).GetComponent<Pourable>();
            noTrashPour.TrashItem = null;
            // The plain pgr pour prefab's trash is reskinned, because it is a SuperGrow pour; the
            // second pour uses a copy with no TrashItem and leaves no trash.
            Assert.True(new GrowContainerPourTask(game.PlacePot(), new ItemInstance(TestGame.SuperGrow, 1), plainPour).Pour(out _));
            Assert.True(new GrowContainerPourTask(game.PlacePot(), new ItemInstance(TestGame.SuperGrow, 1), noTrashPour).Pour(out _));
            // This later direct request must not pick up a reskin from the second pour, so the
            // result is true then false.
            main.TrashManager.CreateTrashItemInternal("pgr", default);

            var trash = main.TrashManager.TrashItems;
            Assert.Equal(new[] { true, false }, trash.Select(t => TestGame.ShowsSuperGrow(t.gameObject)));
            Assert.Equal(1, main.Inventory.Items.Single().Quantity);
        }

        /// <summary>
        /// SuperGrow shares pgr's StoredItem prefab (see StartTests), so only InitializeStoredItem
        /// with a SuperGrow instance can make the label differ on the shelf.
        /// </summary>
        [Fact]
        public void StoredSuperGrowShowsItsLabel_OtherStoredItemsDoNot()
        {
            using var game = new TestGame();
            var main = game.Main();
            StoredItem Store(AdditiveDefinition additive)
            {
                var stored = Object.Instantiate(additive.StoredItem.gameObject).GetComponent<StoredItem>();
                stored.InitializeStoredItem(new StorableItemInstance(additive, 1), main.StorageShelf.transform);
                return stored;
            }
            Assert.True(TestGame.ShowsSuperGrow(Store(TestGame.SuperGrow).gameObject));
            Assert.False(TestGame.ShowsSuperGrow(Store(game.Content.Pgr).gameObject));
        }
    }
}
