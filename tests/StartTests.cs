// Issue: both builds build, start as the loader starts them, and read their settings (J1-J3).
using System.IO;
using SuperGrow.Example;
using Xunit;

namespace SuperGrow.Tests
{
    /// <summary>
    /// Covers the start-up log, a build in the wrong runtime, loading, clamping and saving
    /// settings, and how SuperGrow is cloned from a base additive in the registry.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void InItsOwnGame_TheBuildInitializesAndRegistersSuperGrow()
        {
            using var game = new TestGame();
            // Contains matches a substring, so the level tag that the logger writes before the mod
            // name is not checked.
            Assert.Contains("[SuperGrow] [SuperGrow v1.3.5] Initialized.", game.Log);
            game.Main();
            Assert.NotNull(TestGame.SuperGrow);
        }

        [Fact]
        public void InTheWrongGame_TheBuildNamesTheOtherDllAndRegistersNothing()
        {
            using var game = new TestGame(wrongRuntime: true);
            // The expected DLL depends on GameSession.GameIsIl2Cpp: the Mono DLL when it is true,
            // the Il2Cpp DLL otherwise.
            string other = GameSession.GameIsIl2Cpp ? "SuperGrow_Mono.dll" : "SuperGrow_Il2Cpp.dll";
            Assert.Contains("Wrong SuperGrow build for this game runtime. Remove this DLL and install " + other + " instead.", game.Log);
            var main = game.Session.LoadMain();
            // Up to 400 frames pass without supergrow appearing, and the station gets no recipe.
            Assert.False(game.Session.RunFramesUntil(() => TestGame.SuperGrow != null, 400));
            Assert.Empty(main.StationInterface.Recipes);
        }

        /// <summary>
        /// No settings file exists, so the defaults 0.5, 1.5 and 1 apply; Quit writes every entry
        /// under [SuperGrow], with floats written with a decimal point, as in 1.0.
        /// </summary>
        [Fact]
        public void WithNoSettingsFile_TheDefaultsAreInForceAndSavedAtQuit()
        {
            using var game = new TestGame();
            game.Main();
            Assert.Equal((0.5f, 1.5f, 1f), (TestGame.SuperGrow.InstantGrowth, TestGame.SuperGrow.YieldMultiplier, TestGame.SuperGrow.QualityChange));
            game.Quit();
            string saved = File.ReadAllText(game.SettingsFile);
            foreach (var line in new[] { "[SuperGrow]", "PgrRequired = 1", "SpeedGrowRequired = 1", "FertilizerRequired = 1", "OutputQuantity = 3", "CookTimeMinutes = 30", "YieldMultiplier = 1.5", "InstantGrowth = 0.5", "QualityChange = 1.0" })
                Assert.Contains(line, saved);
        }

        [Fact]
        public void SavedValuesOutOfRange_AreClampedInForceAndInTheFile()
        {
            // OutputQuantity 25 is clamped to 10, CookTimeMinutes 0 to 1 and QualityChange -5 to
            // -1, while YieldMultiplier 2.5 stays; Quit writes the clamped values back.
            using var game = new TestGame("OutputQuantity = 25\nCookTimeMinutes = 0\nQualityChange = -5\nYieldMultiplier = 2.5\n");
            var main = game.Main();
            var recipe = main.StationInterface.Recipes.Single();
            Assert.Equal((10, 1), (recipe.Product.Quantity, recipe.CookTime_Mins));
            Assert.Equal((-1f, 2.5f), (TestGame.SuperGrow.QualityChange, TestGame.SuperGrow.YieldMultiplier));
            game.Quit();
            string saved = File.ReadAllText(game.SettingsFile);
            foreach (var line in new[] { "OutputQuantity = 10", "CookTimeMinutes = 1", "QualityChange = -1.0", "YieldMultiplier = 2.5" })
                Assert.Contains(line, saved);
        }

        /// <summary>
        /// SuperGrow copies pgr's trade fields and shares its shop categories, equippable and
        /// stored-item prefab by reference, but gets its own ID, names, 8x8 icon and a separate
        /// green display material, so pgr's own material colour is unchanged.
        /// </summary>
        [Fact]
        public void SuperGrow_IsCloneOfPgrWithItsOwnIdentityLooksAndEffects()
        {
            using var game = new TestGame("InstantGrowth = 0.25\n");
            game.Main();
            AdditiveDefinition sg = TestGame.SuperGrow, pgr = game.Content.Pgr;
            Assert.Equal((pgr.Category, pgr.StackLimit, pgr.AvailableInDemo, pgr.UsableInFilters, pgr.ResellMultiplier, pgr.legalStatus, pgr.BasePurchasePrice),
                (sg.Category, sg.StackLimit, sg.AvailableInDemo, sg.UsableInFilters, sg.ResellMultiplier, sg.legalStatus, sg.BasePurchasePrice));
            Assert.Same(pgr.ShopCategories, sg.ShopCategories);
            Assert.Same(pgr.Equippable, sg.Equippable);
            Assert.Same(pgr.StoredItem, sg.StoredItem);
            Assert.Equal(("supergrow", "SuperGrow", "SuperGrow"), (sg.ID, sg.Name, sg.name));
            Assert.StartsWith("A powerful growth enhancer", sg.Description);
            Assert.Equal(("SuperGrow_Icon", 8, 8), (sg.Icon.texture.name, sg.Icon.texture.width, sg.Icon.texture.height));
            Assert.NotSame(pgr.DisplayMaterial, sg.DisplayMaterial);
            Assert.Equal(new Color(0.3f, 0.9f, 0.3f, 1f), sg.DisplayMaterial.color);
            Assert.Equal(new Color(1f, 0.4f, 0.4f, 1f), pgr.DisplayMaterial.color);
            Assert.Equal(0.25f, sg.InstantGrowth);
        }

        [Fact]
        public void SuperGrow_IsClonedFromTheFirstBaseAdditiveTheRegistryHas()
        {
            using var game = new TestGame();
            // Fertilizer is listed first, yet one frame later SuperGrow shares speedgrow's
            // equippable, so the base that is picked does not follow the registry's list order.
            game.RegistryOnly(game.Content.Fertilizer, game.Content.SpeedGrow);
            game.Session.Frame();
            Assert.Same(game.Content.SpeedGrow.Equippable, TestGame.SuperGrow.Equippable);
        }

        /// <summary>
        /// One frame after a registry holding only pgr starts, supergrow exists, and 300 more
        /// frames add no second entry; after Main reloads, the same definition object is registered
        /// exactly once in the new registry.
        /// </summary>
        [Fact]
        public void RegistryStart_CreatesSuperGrowOnceAndANewRegistryGetsItAgain()
        {
            using var game = new TestGame();
            var registry = game.RegistryOnly(game.Content.Pgr);
            Application.RunFrame();
            var created = TestGame.SuperGrow;
            Assert.NotNull(created);
            game.Session.RunFramesUntil(() => false, 300);
            Assert.Single(registry.ItemRegistry, i => i.ID == "supergrow");

            game.Session.LoadMenu();
            var main = game.Main();
            Assert.Same(created, TestGame.SuperGrow);
            Assert.Single(main.Registry.ItemRegistry, i => i.ID == "supergrow");
        }

        /// <summary>
        /// With only acid in the registry, 300 frames pass and no supergrow can be found.
        /// </summary>
        [Fact]
        public void WithoutABaseAdditive_NoSuperGrowIsCreated()
        {
            using var game = new TestGame();
            game.RegistryOnly(game.Content.Acid);
            game.Session.RunFramesUntil(() => false, 300);
            Assert.Null(TestGame.SuperGrow);
        }
    }
}
