// Issue: the chemistry station's SuperGrow recipe, the additives' station items and their bottle
// trash (J4-J7).
using SuperGrow.Example;
using Xunit;

namespace SuperGrow.Tests
{
    public class ChemistryStationTests
    {
        private static readonly string[] Additives = { "pgr", "speedgrow", "fertilizer" };

        [Fact]
        public void TheStationHasOneSuperGrowRecipeFromTheSettingsAndCookingItYieldsTheOutput()
        {
            using var game = new TestGame("PgrRequired = 3\nOutputQuantity = 5\n");
            var main = game.Main();
            var recipe = main.StationInterface.Recipes.Single();
            Assert.Equal(("SuperGrow", true, true, 30), (recipe.RecipeTitle, recipe.IsDiscovered, recipe.Unlocked, recipe.CookTime_Mins));
            Assert.Equal(new[] { "pgr x3", "speedgrow x1", "fertilizer x1" }, recipe.Ingredients.Select(i => string.Join("/", i.Items.Select(d => d.ID)) + " x" + i.Quantity));
            Assert.Equal(("supergrow", 5), (recipe.Product.Item.ID, recipe.Product.Quantity));
            Assert.Equal(new Color(0.4f, 0.2f, 0.6f, 1f), recipe.FinalLiquidColor);

            TestGame.Cook(main, recipe);
            Assert.Equal(("supergrow", 5), (main.Station.OutputItem.Definition.ID, main.Station.OutputItem.Quantity));

            game.Session.LoadMenu();
            Assert.Equal("SuperGrow", game.Main().StationInterface.Recipes.Single().RecipeTitle);
        }

        [Fact]
        public void ASecondAwakeOnTheSameList_AddsNoSecondRecipe()
        {
            using var game = new TestGame();
            var main = game.Main();
            TestGame.StationInterface(main.StationInterface.Recipes);
            Assert.Single(main.StationInterface.Recipes);
        }

        [Fact]
        public void WithoutABaseAdditive_ThereIsNoRecipeUntilALaterAwakeFindsThemAll()
        {
            using var game = new TestGame();
            var registry = game.RegistryOnly(game.Content.Pgr, game.Content.SpeedGrow);
            var r0 = TestGame.StationInterface(new List<StationRecipe>()).Recipes; System.IO.File.WriteAllText("/tmp/dbg.txt", r0.Count + " " + string.Join(";", r0.Select(x => x?.RecipeTitle + "/" + x?.Product?.Item?.ID)) + "\n" + game.Log);
            Assert.Empty(r0);
            Assert.Contains("[Error] [SuperGrow] Could not find one or more base additive definitions", game.Log);

            registry.ItemRegistry.Add(game.Content.Fertilizer);
            Assert.Single(TestGame.StationInterface(new List<StationRecipe>()).Recipes);
        }

        [Fact]
        public void InTheStation_EachBaseAdditiveShowsItsOwnBottleLiquidAndTrash()
        {
            using var game = new TestGame();
            var main = game.Main();
            var acidItem = game.Content.Acid.StationItem;
            foreach (var id in Additives)
            {
                var stationItem = ((StorableItemDefinition)Registry.GetItem(id)).StationItem;
#if IL2CPP
                Assert.Equal("SuperGrow_StationItemPrefab_" + id, stationItem.name);
                Assert.False(stationItem.transform.parent.gameObject.activeSelf);
#else
                Assert.Same(acidItem, stationItem);
#endif
            }

            TestGame.Cook(main, main.StationInterface.Recipes.Single());
            var colors = new System.Collections.Generic.Dictionary<string, Color> { ["pgr"] = new Color(1f, 0.506f, 0.506f, 1f), ["speedgrow"] = new Color(0.506f, 0.812f, 1f, 1f), ["fertilizer"] = new Color(0.639f, 1f, 0.506f, 1f) };
            var mixerItems = main.Station.GetComponentsInChildren<StationItem>(true);
            Assert.Equal(Additives, mixerItems.Select(m => m.Definition.ID));
            foreach (var item in mixerItems)
            {
                string id = item.Definition.ID;
                var module = item.transform.Find("Pourable").GetComponent<PourableModule>();
                Assert.Equal((id, colors[id], 0.65f), (module.LiquidType, module.LiquidColor, module.LiquidContainer.MaxLevel));
                Assert.Equal(0.65f, module.LiquidContainer.LiquidVolume.transform.localScale.x, 3);
                Assert.Equal(TestGame.Meshes(Resources.Load<GameObject>(PourablePath(id))), TestGame.Meshes(item.transform.Find("Pourable").Find("AcidBottle").gameObject));
                Assert.Equal("supergrow_" + id + "_bottle", item.TrashPrefab.ID);
            }

            var acidModule = acidItem.transform.Find("Pourable").GetComponent<PourableModule>();
            Assert.Equal(("acid", 1f, "Body=Acid_Body,Label=Acid_Label,Lid=Acid_Lid"), (acidModule.LiquidType, acidModule.LiquidContainer.MaxLevel, TestGame.Meshes(acidItem.transform.Find("Pourable").Find("AcidBottle").gameObject)));
        }

#if IL2CPP
        [Fact]
        public void SuperGrowsStationItem_IsACopyWithThePgrBottleLabelAndLidTint()
        {
            using var game = new TestGame();
            game.Main();
            var stationItem = TestGame.SuperGrow.StationItem;
            Assert.Equal("SuperGrow_StationItemPrefab_supergrow", stationItem.name);
            var bottle = stationItem.transform.Find("Pourable").Find("AcidBottle").gameObject;
            Assert.Equal("Body=PGR_Body,Label=PGR_Label,Lid=PGR_Lid", TestGame.Meshes(bottle));
            Assert.True(TestGame.ShowsSuperGrow(bottle));
        }
#endif

        [Fact]
        public void TheTrashManagerGainsEachBottleTrashOnce_AndTheVanillaTrashStaysAsItWas()
        {
            using var game = new TestGame();
            var main = game.Main();
            typeof(TrashManager).GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(main.TrashManager, null);

            var prefabs = (TrashItem[])main.TrashManager.TrashPrefabs;
            Assert.Equal(new[] { "acid", "pgr", "speedgrow", "fertilizer", "supergrow_pgr_bottle", "supergrow_speedgrow_bottle", "supergrow_fertilizer_bottle", "supergrow_bottle" }, prefabs.Select(p => p.ID));
            foreach (var id in Additives)
                Assert.Equal(TestGame.Meshes(Resources.Load<GameObject>(PourablePath(id))), TestGame.Meshes(main.TrashManager.GetTrashPrefab("supergrow_" + id + "_bottle").gameObject));
            var superGrowBottle = main.TrashManager.GetTrashPrefab("supergrow_bottle").gameObject;
            Assert.Equal("Body=PGR_Body,Label=PGR_Label,Lid=PGR_Lid", TestGame.Meshes(superGrowBottle));
            Assert.True(TestGame.ShowsSuperGrow(superGrowBottle));
            Assert.Equal("Body=Acid_Body,Label=Acid_Label,Lid=Acid_Lid", TestGame.Meshes(main.TrashManager.GetTrashPrefab("acid").gameObject));
            Assert.False(TestGame.ShowsSuperGrow(main.TrashManager.GetTrashPrefab("pgr").gameObject));
            Assert.All(prefabs.Skip(4), p => Assert.False(p.gameObject.activeInHierarchy));
            Assert.True(main.TrashManager.CreateTrashItemInternal("supergrow_bottle", default).gameObject.activeInHierarchy);

            game.Session.LoadMenu();
            Assert.Equal(8, ((TrashItem[])game.Main().TrashManager.TrashPrefabs).Select(p => p.ID).Distinct().Count());
        }

        [Fact]
        public void AfterACook_EachAdditivesTrashLooksLikeItsBottle_AndAcidsTrashIsUnchanged()
        {
            using var game = new TestGame();
            var main = game.Main();
            TestGame.Cook(main, main.StationInterface.Recipes.Single());
            var acidMixerItem = Object.Instantiate(game.Content.Acid.StationItem.gameObject).GetComponent<StationItem>();
            main.Station.CreateTrash(new List<StationItem> { acidMixerItem });

            var trash = main.TrashManager.TrashItems;
            Assert.Equal(new[] { "supergrow_pgr_bottle", "supergrow_speedgrow_bottle", "supergrow_fertilizer_bottle", "acid" }, trash.Select(t => t.ID));
            for (int i = 0; i < Additives.Length; i++)
                Assert.Equal(TestGame.Meshes(Resources.Load<GameObject>(PourablePath(Additives[i]))), TestGame.Meshes(trash[i].gameObject));
            Assert.Equal("Body=Acid_Body,Label=Acid_Label,Lid=Acid_Lid", TestGame.Meshes(trash[3].gameObject));
        }

#if IL2CPP
        /// <summary>A station item of SuperGrow's naming whose trash is plain acid: only its trash
        /// ID links the pending reskin to the trash that the station leaves.</summary>
        private static StationItem PgrItemWithAcidTrash(GameContent content)
        {
            var item = Object.Instantiate(((StorableItemDefinition)Registry.GetItem("pgr")).StationItem.gameObject).GetComponent<StationItem>();
            item.TrashPrefab = content.Acid.StationItem.TrashPrefab;
            return item;
        }

        [Fact]
        public void PendingTrashReskins_MatchByTrashIdOnce()
        {
            using var game = new TestGame();
            var main = game.Main();
            main.Station.CreateTrash(new List<StationItem> { PgrItemWithAcidTrash(game.Content) });
            main.TrashManager.CreateTrashItemInternal("acid", default);

            var trash = main.TrashManager.TrashItems;
            Assert.Equal("Body=PGR_Body,Label=PGR_Label,Lid=PGR_Lid", TestGame.Meshes(trash[0].gameObject));
            Assert.Equal("Body=Acid_Body,Label=Acid_Label,Lid=Acid_Lid", TestGame.Meshes(trash[1].gameObject));
        }

        [Fact]
        public void PendingTrashReskins_LapseAfterFiveSeconds()
        {
            using var game = new TestGame();
            var main = game.Main();
            var manager = main.TrashManager;
            var acidTrash = manager.GetTrashPrefab("acid");
            manager.TrashPrefabs = ((TrashItem[])manager.TrashPrefabs).Where(t => t.ID != "acid").ToArray();
            main.Station.CreateTrash(new List<StationItem> { PgrItemWithAcidTrash(game.Content) });
            System.Threading.Thread.Sleep(5100);

            manager.TrashPrefabs = ((TrashItem[])manager.TrashPrefabs).Append(acidTrash).ToArray();
            var trash = manager.CreateTrashItemInternal("acid", default);
            Assert.Equal("Body=Acid_Body,Label=Acid_Label,Lid=Acid_Lid", TestGame.Meshes(trash.gameObject));
        }
#endif

        private static string PourablePath(string id) => id switch
        {
            "pgr" => "growing/pgr/PGR_Pourable",
            "speedgrow" => "growing/speedgrow/SpeedGrow_Pourable",
            _ => "growing/fertilizer/Fertilizer_Pourable"
        };
    }
}
