// The example: one short session of the game with SuperGrow loaded, a line of output a step.
// Usage: dotnet run --project example/Mono [-- --wrong-runtime]   (or example/Il2Cpp)
using MelonLoader;

namespace SuperGrow.Example
{
    public static class Program
    {
        /// <summary>
        /// The session is static so that PlacePot can reach Content.PotPrefab without a parameter.
        /// </summary>
        private static GameSession _session;

        public static int Main(string[] args)
        {
            bool wrongRuntime = args.Contains("--wrong-runtime");
            string game = GameSession.GameIsIl2Cpp ? "IL2CPP" : "Mono";
            Console.WriteLine($"== The {game} game starts with {GameSession.ModFile}" + (wrongRuntime ? "; the loader reports the other runtime" : ""));
            _session = new GameSession(wrongRuntime);

            Console.WriteLine("== Main");
            MainScene main = _session.LoadMain();
            // This runs frames for up to 2000 ms until "supergrow" is registered. Cook and Pots
            // run only if it was, because Pots casts the registry lookup directly.
            bool registered = _session.RunFramesUntil(() => Registry.GetItem("supergrow") != null);
            PrintRegistry();
            if (registered)
            {
                Cook(main);
                Pots(main);
                Console.WriteLine("== Menu, then a new Main");
                // After the menu, a fresh Main scene is built, and registration and the recipe
                // list are checked again against the new scene objects.
                _session.LoadMenu();
                main = _session.LoadMain();
                _session.RunFramesUntil(() => Registry.GetItem("supergrow") != null);
                PrintRegistry();
                main.StationInterface.Open(main.Station);
                PrintRecipes(main.StationInterface);
            }

            Console.WriteLine("== Quit");
            _session.Quit();
            // The path is relative to the working directory. Quit has already saved the
            // preferences through MelonPreferences.Save.
            Console.WriteLine("settings saved to " + MelonPreferencesFile);
            return 0;
        }

        private static string MelonPreferencesFile => System.IO.Path.Combine("UserData", "MelonPreferences.cfg");

        private static void PrintRegistry()
        {
            var registry = Registry.Instance;
            Console.WriteLine("registry: " + string.Join(", ", registry.ItemRegistry.Select(i => i.ID)));
            // The pattern fails both when the lookup returns null and when the item is not an
            // AdditiveDefinition, and both cases print the same line.
            if (!(Registry.GetItem("supergrow") is AdditiveDefinition sg))
            {
                Console.WriteLine("supergrow is not registered");
                return;
            }
            Console.WriteLine($"supergrow: {sg.GetType().Name} '{sg.Name}' ({sg.Description})");
            // The null-conditional reads mean a missing prefab prints as empty rather than
            // throwing.
            Console.WriteLine($"  category {sg.Category}, stack {sg.StackLimit}, price {sg.BasePurchasePrice}, legal status {sg.legalStatus}, equippable {sg.Equippable?.name}, stored item {sg.StoredItem?.name}, station item {sg.StationItem?.name}");
            Console.WriteLine($"  icon {sg.Icon?.texture.name} {sg.Icon?.texture.width}x{sg.Icon?.texture.height}, display material {sg.DisplayMaterial?.name} {sg.DisplayMaterial?.color}");
            Console.WriteLine($"  instant growth {sg.InstantGrowth}, yield multiplier {sg.YieldMultiplier}, quality change {sg.QualityChange}");
        }

        private static void PrintRecipes(ChemistryStationInterface ui)
        {
            foreach (var recipe in ui.Recipes)
            {
                // Within an ingredient, alternatives are joined with "/", and ingredients are
                // joined with " + ". For example, an ingredient accepting pgr or speedgrow at
                // quantity 2 prints "pgr/speedgrow x2".
                var ingredients = string.Join(" + ", recipe.Ingredients.Select(i => string.Join("/", i.Items.Select(d => d.ID)) + " x" + i.Quantity));
                Console.WriteLine($"recipe '{recipe.RecipeTitle}': {ingredients} -> {recipe.Product.Item.ID} x{recipe.Product.Quantity}, {recipe.CookTime_Mins} min, discovered {recipe.IsDiscovered}, unlocked {recipe.Unlocked}, liquid {recipe.FinalLiquidColor}");
            }
        }

        private static void Cook(MainScene main)
        {
            Console.WriteLine("== Chemistry station");
            var ui = main.StationInterface;
            ui.Open(main.Station);
            PrintRecipes(ui);
            // The recipe is found by its title, so nothing is cooked if no entry is titled exactly
            // "SuperGrow".
            var entry = ui.RecipeEntries.FirstOrDefault(e => e.Recipe.RecipeTitle == "SuperGrow");
            if (entry == null)
            {
                Console.WriteLine("no SuperGrow recipe to cook");
                return;
            }
            // The input is filled with the first accepted item of each ingredient at its required
            // quantity, so the station holds what the selected recipe asks for before BeginTask.
            foreach (var ingredient in entry.Recipe.Ingredients)
                main.Station.InputItems.Add(new ItemInstance(ingredient.Items[0], ingredient.Quantity));
            ui.SetSelectedRecipe(entry);
            Console.WriteLine($"selected {entry.TitleLabel.text}; begin {(ui.BeginButton.interactable ? "enabled" : "disabled")}");
            // The trash count is taken before cooking, so Skip prints only the trash left by
            // BeginTask.
            int trashBefore = main.TrashManager.TrashItems.Count;
            ui.BeginTask();
            // includeInactive is true, so station items on inactive objects are listed too.
            foreach (var item in main.Station.GetComponentsInChildren<StationItem>(true))
            {
                var module = item.transform.Find("Pourable")?.GetComponent<PourableModule>();
                Console.WriteLine($"mixer item {item.Definition?.ID} ({item.name}): liquid {module?.LiquidType} {module?.LiquidColor}, max level {module?.LiquidContainer.MaxLevel}, bottle {Looks(item.gameObject)}, trash {item.TrashPrefab?.ID}");
            }
            foreach (var trash in main.TrashManager.TrashItems.Skip(trashBefore))
                Console.WriteLine($"trash {trash.ID}: {Looks(trash.gameObject)}");
            Console.WriteLine($"output: {main.Station.OutputItem?.Definition.ID} x{main.Station.OutputItem?.Quantity}");
        }

        private static void Pots(MainScene main)
        {
            Console.WriteLine("== Grow pots");
            // Both casts throw if an item is not an additive. supergrow was checked in Main, and
            // pgr is one of the registry's starting items.
            var supergrow = (AdditiveDefinition)Registry.GetItem("supergrow");
            var pgr = (AdditiveDefinition)Registry.GetItem("pgr");
            // The inventory starts with supergrow x1 and pgr x2, and the last line shows what the
            // pours left.
            main.Inventory.Items.Add(new ItemInstance(supergrow, 1));
            main.Inventory.Items.Add(new ItemInstance(pgr, 2));

            var pot = PlacePot();
            var held = Equip(supergrow);
            var pour = held.PourablePrefab;
            var pourAdditive = pour.GetComponent<PourableAdditive>();
            Console.WriteLine($"equipped supergrow: bottle {Looks(held.gameObject)}");
            Console.WriteLine($"  pour prefab {pour.name} ({pour.gameObject.hideFlags}): liquid {pourAdditive?.LiquidColor}, particles {pour.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault()?.main.startColor}, trash {pour.TrashItem?.ID}");
            // There are three pours: supergrow then pgr into one pot, then pgr into a new pot.
            // This shows pgr poured after supergrow next to pgr poured alone.
            Pour(main, pot, held, supergrow);
            Pour(main, pot, Equip(pgr), pgr);
            Pour(main, PlacePot(), Equip(pgr), pgr);

            // Instantiate copies the prefab tree and points internal references at the copies, and
            // the copy is then initialised under the shelf.
            var stored = Object.Instantiate(supergrow.StoredItem.gameObject).GetComponent<StoredItem>();
            stored.InitializeStoredItem(new StorableItemInstance(supergrow, 1), main.StorageShelf.transform);
            Console.WriteLine($"stored supergrow: {Looks(stored.gameObject)}");
            Console.WriteLine("inventory: " + string.Join(", ", main.Inventory.Items.Select(i => i.Definition.ID + " x" + i.Quantity)));
        }

        private static GrowContainer PlacePot()
        {
            // Every copy is named "GrowPot(Clone)", so the printed instance id is what tells the
            // pots apart.
            var pot = Object.Instantiate(_session.Content.PotPrefab.gameObject).GetComponent<GrowContainer>();
            pot.InitializeGridItem();
            Console.WriteLine($"placed {pot.name}{pot.GetInstanceID()}: allows {string.Join(", ", ((AdditiveDefinition[])pot.AllowedAdditives).Select(a => a.ID))}");
            return pot;
        }

        private static Equippable_Additive Equip(AdditiveDefinition additive)
        {
            var held = Object.Instantiate(additive.Equippable.gameObject).GetComponent<Equippable_Additive>();
            held.Equip(new ItemInstance(additive, 1));
            return held;
        }

        private static void Pour(MainScene main, GrowContainer pot, Equippable_Additive held, AdditiveDefinition additive)
        {
            // A refusal prints its reason and leaves the trash list alone. On success, the newest
            // trash item is taken as the one this pour left.
            var task = new GrowContainerPourTask(pot, held.itemInstance, held.PourablePrefab);
            if (!task.Pour(out string reason))
            {
                Console.WriteLine($"pour {additive.ID} into {pot.name}{pot.GetInstanceID()}: refused, {reason}");
                return;
            }
            var trash = main.TrashManager.TrashItems.Last();
            Console.WriteLine($"pour {additive.ID} into {pot.name}{pot.GetInstanceID()}: additives {string.Join(", ", pot.AppliedAdditives)}; plant growth {pot.Plant.GrowthProgress}, yield {pot.Plant.YieldMultiplier}, quality {pot.Plant.QualityChange}; trash {trash.ID}: {Looks(trash.gameObject)}");
        }

        /// <summary>Each bottle part: its mesh, and the label texture or tint it shows.</summary>
        private static string Looks(GameObject go) => string.Join(", ", go.GetComponentsInChildren<MeshFilter>(true).Select(filter =>
        {
            // Only each part's first material is read. The tint is printed only when the colour
            // differs from opaque white; for example, (1, 0.4, 0.4, 1) is shown and (1, 1, 1, 1)
            // is not.
            var material = filter.GetComponent<MeshRenderer>()?.sharedMaterials.FirstOrDefault();
            string shows = material?.mainTexture != null ? " texture " + material.mainTexture.name : "";
            if (material != null && material.color != new Color(1f, 1f, 1f, 1f))
                shows += " tint " + material.color;
            return filter.name + "=" + filter.sharedMesh?.name + shows;
        }));
    }
}
