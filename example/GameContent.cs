// The game's content for one session, as a new save's "Main" scene: the assets (item definitions
// and prefabs, kept like the game's assets) are made once; the scene's objects at each load.
using TMPro;
using UnityEngine.UI;

namespace SuperGrow.Example
{
    /// <summary>The objects of one "Main" scene.</summary>
    public sealed class MainScene
    {
        public Registry Registry;
        public TrashManager TrashManager;
        public ChemistryStation Station;
        public ChemistryStationInterface StationInterface;
        public PlayerInventory Inventory;
        /// <summary>
        /// The shelf is a bare GameObject with no component of its own; Program uses its transform
        /// as the parent of stored items placed in the scene.
        /// </summary>
        public GameObject StorageShelf;
    }

    /// <summary>
    /// The constructor builds the definitions and prefabs once, and each prefab root is kept
    /// through scene loads by Asset. BuildMainScene makes fresh scene objects at every load, and
    /// those objects refer back to the same definitions and prefabs.
    /// </summary>
    public sealed class GameContent
    {
        public readonly AdditiveDefinition Pgr, SpeedGrow, Fertilizer;
        public readonly StorableItemDefinition Acid;
        public readonly TrashItem[] TrashPrefabs;
        public readonly GrowContainer PotPrefab;

        public GameContent()
        {
            // The trash prefabs come first because each additive's pour prefab and the acid
            // station item hold a reference to one of them.
            var acidTrash = Trash("acid", "Acid");
            var pgrTrash = Trash("pgr", "PGR");
            var speedGrowTrash = Trash("speedgrow", "SpeedGrow");
            var fertilizerTrash = Trash("fertilizer", "Fertilizer");
            // BuildMainScene hands this same array, in the order acid, pgr, speedgrow, fertilizer,
            // to each new TrashManager.
            TrashPrefabs = new[] { acidTrash, pgrTrash, speedGrowTrash, fertilizerTrash };

            // The three additives differ in colour and in which single effect is non-zero: PGR has
            // yield 0.5, SpeedGrow has instant growth 0.5, and Fertilizer has quality 0.5.
            Pgr = Additive("pgr", "PGR", pgrTrash, new Color(1f, 0.4f, 0.4f, 1f), instantGrowth: 0f, yieldMultiplier: 0.5f, qualityChange: 0f);
            SpeedGrow = Additive("speedgrow", "SpeedGrow", speedGrowTrash, new Color(0.4f, 0.7f, 1f, 1f), instantGrowth: 0.5f, yieldMultiplier: 0f, qualityChange: 0f);
            Fertilizer = Additive("fertilizer", "Fertilizer", fertilizerTrash, new Color(0.6f, 1f, 0.4f, 1f), instantGrowth: 0f, yieldMultiplier: 0f, qualityChange: 0.5f);
            // Acid is a storable ingredient rather than an additive, so it gets no equippable or
            // stored prefab. Its StationItem carries the acid trash prefab.
            Acid = ScriptableObject.CreateInstance<StorableItemDefinition>();
            Acid.ID = "acid";
            Acid.Name = "Acid";
            Acid.Category = EItemCategory.Ingredient;
            Acid.StationItem = AcidStationItem(acidTrash);

            // Each base additive also gets a pourable bottle under a resource path built from its
            // id and name; for example, PGR goes under "growing/pgr/PGR_Pourable".
            foreach (var (id, name) in new[] { ("pgr", "PGR"), ("speedgrow", "SpeedGrow"), ("fertilizer", "Fertilizer") })
                Resources.Add($"growing/{id}/{name}_Pourable", Asset(Bottle(name + "_Pourable", name)));

            // The pot prefab allows only the three base additives. Each pot placed from it is a
            // copy, and Program prints that list for every placed pot.
            var pot = Asset(new GameObject("GrowPot"));
            PotPrefab = pot.AddComponent<GrowContainer>();
            PotPrefab.AllowedAdditives = new[] { Pgr, SpeedGrow, Fertilizer };
        }

        /// <summary>A new save's "Main": registry, trash manager, chemistry station with its
        /// interface, the player's inventory and a storage shelf. Serialized fields are set before
        /// each object wakes.</summary>
        public MainScene BuildMainScene()
        {
            var scene = new MainScene();
            // The registry starts with exactly these four definitions in this order, which is what
            // PrintRegistry lists before anything else is added.
            scene.Registry = Wake<Registry>("Registry", r => r.ItemRegistry.AddRange(new ItemDefinition[] { Pgr, SpeedGrow, Fertilizer, Acid }));
            scene.TrashManager = Wake<TrashManager>("TrashManager", m => m.TrashPrefabs = TrashPrefabs);
            scene.Inventory = Wake<PlayerInventory>("PlayerInventory", _ => { });
            scene.Station = Wake<ChemistryStation>("ChemistryStation", _ => { });
            // The button is made inside setUp while the interface's object is still inactive. Its
            // Button therefore wakes only when Wake activates the parent, and by then BeginButton
            // is already set.
            scene.StationInterface = Wake<ChemistryStationInterface>("ChemistryStationInterface", ui =>
            {
                var button = new GameObject("BeginButton");
                button.transform.SetParent(ui.transform, false);
                ui.BeginButton = button.AddComponent<Button>();
            });
            // The shelf has no component to wake, so it is created directly instead of going
            // through Wake.
            scene.StorageShelf = new GameObject("StorageShelf");
            return scene;
        }

        /// <summary>
        /// The object starts inactive so that AddComponent defers Awake. setUp then fills the
        /// fields, and SetActive(true) runs Awake with those fields already in place. Without the
        /// first SetActive(false), Awake would run inside AddComponent, before setUp.
        /// </summary>
        private static T Wake<T>(string name, Action<T> setUp) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setUp(component);
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// DontDestroyOnLoad marks the root of the object's hierarchy as kept, so a child passed
        /// here keeps its whole tree.
        /// </summary>
        private static GameObject Asset(GameObject go)
        {
            Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>A bottle: Body, Label and Lid meshes, each with a material of its own.</summary>
        private static GameObject Bottle(string name, string look)
        {
            var root = new GameObject(name);
            foreach (var part in new[] { "Body", "Label", "Lid" })
            {
                // Each part gets its own Mesh and Material, named from the look and the part; for
                // example, Bottle(..., "PGR") gives "PGR_Body", "PGR_Label" and "PGR_Lid".
                // Program's Looks prints these names.
                var go = new GameObject(part);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = look + "_" + part };
                go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(look + "_" + part, "_BaseMap", "_BaseColor") };
            }
            return root;
        }

        private static TrashItem Trash(string id, string look)
        {
            // For example, Trash("pgr", "PGR") gives a kept root named "PGR_Trash" whose TrashItem
            // has the Id "pgr".
            var go = Asset(Bottle(look + "_Trash", look));
            var trash = go.AddComponent<TrashItem>();
            trash.Id = id;
            return trash;
        }

        private static AdditiveDefinition Additive(string id, string name, TrashItem trash, Color liquid, float instantGrowth, float yieldMultiplier, float qualityChange)
        {
            // Every additive shares stack limit 10, price 30 and the "Growing" shop category. Its
            // icon is a 64x64 texture with a centred pivot at 100 pixels per unit, so it is 0.64
            // units wide. The liquid colour goes to the display material, the pourable and the
            // pour particles.
            var definition = ScriptableObject.CreateInstance<AdditiveDefinition>();
            definition.ID = id;
            definition.Name = name;
            definition.Description = name + " for plants";
            definition.Category = EItemCategory.Growing;
            definition.StackLimit = 10;
            definition.BasePurchasePrice = 30f;
            definition.ShopCategories.Add("Growing");
            definition.Icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            definition.DisplayMaterial = new Material(name + "_Display", "_BaseMap", "_BaseColor") { color = liquid };
            definition.InstantGrowth = instantGrowth;
            definition.YieldMultiplier = yieldMultiplier;
            definition.QualityChange = qualityChange;

            // The pour prefab holds the trash prefab and the liquid colour. Its particle child
            // takes the same colour as its start colour.
            var pour = Asset(Bottle(name + "_PourPrefab", name));
            var pourable = pour.AddComponent<PourableAdditive>();
            pourable.TrashItem = trash;
            pourable.LiquidColor = liquid;
            var particles = new GameObject("PourParticles");
            particles.transform.SetParent(pour.transform, false);
            var main = particles.AddComponent<ParticleSystem>().main;
            main.startColor = liquid;

            // The equippable points at the pourable, which is how Program's Pour reaches the pour
            // prefab from a held bottle: through Equippable.PourablePrefab.
            var equippable = Asset(Bottle(name + "_Equippable", name)).AddComponent<Equippable_Additive>();
            equippable.PourablePrefab = pourable;
            definition.Equippable = equippable;
            definition.StoredItem = Asset(Bottle(name + "_Stored", name)).AddComponent<StoredItem>();
            return definition;
        }

        /// <summary>Acid in the station: a Pourable with its liquid, and under it the acid bottle.</summary>
        private static StationItem AcidStationItem(TrashItem trash)
        {
            // The hierarchy is root (StationItem), then Pourable (PourableModule), then Liquid
            // (LiquidContainer), then LiquidVolume (MeshRenderer), with AcidBottle also under
            // Pourable. Program finds the module by the child name "Pourable", so that name must
            // stay. The bottle needs no Asset call because the kept flag sits on the root.
            var root = Asset(new GameObject("Acid_StationItem"));
            var stationItem = root.AddComponent<StationItem>();
            stationItem.TrashPrefab = trash;

            var pourable = new GameObject("Pourable");
            pourable.transform.SetParent(root.transform, false);
            var module = pourable.AddComponent<PourableModule>();
            module.LiquidType = "acid";
            module.LiquidColor = new Color(0.9f, 0.9f, 0.9f, 1f);

            var liquid = new GameObject("Liquid");
            liquid.transform.SetParent(pourable.transform, false);
            var container = liquid.AddComponent<LiquidContainer>();
            var volume = new GameObject("LiquidVolume");
            volume.transform.SetParent(liquid.transform, false);
            container.LiquidVolume = volume.AddComponent<MeshRenderer>();
            module.LiquidContainer = container;

            Bottle("AcidBottle", "Acid").transform.SetParent(pourable.transform, false);
            return stationItem;
        }
    }
}
