// A game session with SuperGrow for one test, started as the example starts it, in a working
// folder of its own (for UserData/MelonPreferences.cfg), with the console captured as the log.
using System.IO;
using SuperGrow.Example;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperGrow.Tests
{
    public sealed class TestGame : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "supergrow-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousFolder = Environment.CurrentDirectory;
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private bool _quit;

        public TestGame(string settings = null, bool wrongRuntime = false)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "UserData"));
            if (settings != null)
                File.WriteAllText(SettingsFile, "[SuperGrow]\n" + settings);
            Environment.CurrentDirectory = _folder;
            Console.SetOut(_log);
            Session = new GameSession(wrongRuntime);
        }

        public GameSession Session { get; }
        public GameContent Content => Session.Content;
        public string Log => _log.ToString();
        public string SettingsFile => Path.Combine(_folder, "UserData", "MelonPreferences.cfg");

        public static AdditiveDefinition SuperGrow => Registry.GetItem("supergrow") as AdditiveDefinition;

        /// <summary>Loads "Main" and runs frames until supergrow is registered.</summary>
        public MainScene Main()
        {
            MainScene main = Session.LoadMain();
            Session.RunFramesUntil(() => SuperGrow != null);
            return main;
        }

        /// <summary>A "Main" that holds only a registry with these items; nothing has started yet.</summary>
        public Registry RegistryOnly(params ItemDefinition[] items)
        {
            SceneManager.LoadScene("Main");
            var go = new GameObject("Registry");
            go.SetActive(false);
            var registry = go.AddComponent<Registry>();
            registry.ItemRegistry.AddRange(items);
            go.SetActive(true);
            Session.Loader.SceneWasLoaded(1, "Main");
            return registry;
        }

        /// <summary>A chemistry station interface that wakes with this recipe list.</summary>
        public static ChemistryStationInterface StationInterface(List<StationRecipe> recipes)
        {
            var go = new GameObject("ChemistryStationInterface");
            go.SetActive(false);
            var ui = go.AddComponent<ChemistryStationInterface>();
            ui.Recipes = recipes;
            go.SetActive(true);
            return ui;
        }

        /// <summary>Puts the recipe's ingredients in the station and cooks it once.</summary>
        public static void Cook(MainScene main, StationRecipe recipe)
        {
            foreach (var ingredient in recipe.Ingredients)
                main.Station.InputItems.Add(new ItemInstance(ingredient.Items[0], ingredient.Quantity));
            main.StationInterface.Open(main.Station);
            main.StationInterface.SetSelectedRecipe(main.StationInterface.RecipeEntries.Single(e => e.Recipe == recipe));
            main.StationInterface.BeginTask();
        }

        public GrowContainer PlacePot()
        {
            var pot = Object.Instantiate(Content.PotPrefab.gameObject).GetComponent<GrowContainer>();
            pot.InitializeGridItem();
            return pot;
        }

        public static Equippable_Additive Equip(AdditiveDefinition additive)
        {
            var held = Object.Instantiate(additive.Equippable.gameObject).GetComponent<Equippable_Additive>();
            held.Equip(new ItemInstance(additive, 1));
            return held;
        }

        /// <summary>The mesh of each bottle part, by part name.</summary>
        public static string Meshes(GameObject go) =>
            string.Join(",", go.GetComponentsInChildren<MeshFilter>(true).Select(f => f.name + "=" + f.sharedMesh?.name));

        public static Material PartMaterial(GameObject go, string part) =>
            go.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == part).sharedMaterials[0];

        /// <summary>Whether the bottle shows the SuperGrow label texture and lid tint.</summary>
        public static bool ShowsSuperGrow(GameObject go) =>
            PartMaterial(go, "Label").mainTexture?.name == "SuperGrow_Label" &&
            PartMaterial(go, "Lid").color == new Color(0.6f, 0.4f, 0.8f, 1f);

        public void Quit()
        {
            _quit = true;
            Session.Quit();
        }

        public void Dispose()
        {
            if (!_quit)
                Quit();
            Console.SetOut(_console);
            Environment.CurrentDirectory = _previousFolder;
            Directory.Delete(_folder, true);
        }
    }
}
