// Stand-in for the game's chemistry station: its interface, recipes, station items and liquids,
// doing the plain part that the mod patches. Own code written from the mod's and the host's calls.
#if IL2CPP
namespace Il2CppScheduleOne.StationFramework
#else
namespace ScheduleOne.StationFramework
#endif
{
    public class StationRecipe : ScriptableObject
    {
        public string RecipeTitle;
        public string RecipeID;
        public bool IsDiscovered;
        public bool Unlocked;
        public int CookTime_Mins;
        public List<IngredientQuantity> Ingredients = new List<IngredientQuantity>();
        public ItemQuantity Product;
        public Color FinalLiquidColor;

        public class IngredientQuantity
        {
            public List<ItemDefinition> Items = new List<ItemDefinition>();
            public int Quantity;
        }

        public class ItemQuantity
        {
            public ItemDefinition Item;
            public int Quantity;
        }
    }

    /// <summary>An ingredient as it stands in the station: its bottle, its liquid, and the trash it leaves.</summary>
    public class StationItem : MonoBehaviour
    {
        public TrashItem TrashPrefab;

        /// <summary>The item it stands for; the game readies its modules here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(StorableItemDefinition itemDefinition) => Definition = itemDefinition;

        public StorableItemDefinition Definition { get; private set; }
    }

    public class PourableModule : MonoBehaviour
    {
        public LiquidContainer LiquidContainer;
        public string LiquidType;
        public Color LiquidColor;
        public Color PourParticlesColor;
    }

    public class LiquidContainer : MonoBehaviour
    {
        public MeshRenderer LiquidVolume;
        public float MaxLevel = 1f;
        public Color LiquidColor;

        public void SetLiquidColor(Color color, bool setVisuals = true, bool setMaxLevel = true) => LiquidColor = color;
    }

    public class Fillable : MonoBehaviour
    {
        public LiquidContainer LiquidContainer;
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.ObjectScripts
#else
namespace ScheduleOne.ObjectScripts
#endif
{
    public class ChemistryStation : MonoBehaviour
    {
        /// <summary>The ingredients put in the station.</summary>
        public List<ItemInstance> InputItems = new List<ItemInstance>();
        public ItemInstance OutputItem;

        /// <summary>One trash item for each mixer item's TrashPrefab, through the trash manager.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateTrash(List<StationItem> mixerItems)
        {
            foreach (var mixerItem in mixerItems)
            {
                if (mixerItem.TrashPrefab != null)
                    TrashManager.Instance.CreateTrashItemInternal(mixerItem.TrashPrefab.ID, transform.position);
            }
        }
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.UI.Stations
#else
namespace ScheduleOne.UI.Stations
#endif
{
    using TMPro;
    using UnityEngine.UI;

    public class StationInterface<T> : MonoBehaviour where T : StationInterface<T>
    {
        /// <summary>The interface is ready from its Awake; Start has nothing left to do here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Start() { }
    }

    public class StationRecipeEntry : MonoBehaviour
    {
        public StationRecipe Recipe;
        public TextMeshProUGUI TitleLabel;
    }

    public class ChemistryStationInterface : StationInterface<ChemistryStationInterface>
    {
        public List<StationRecipe> Recipes = new List<StationRecipe>();
        public List<StationRecipeEntry> RecipeEntries = new List<StationRecipeEntry>();
        public ChemistryStation ChemistryStation;
        public Button BeginButton;
        private StationRecipeEntry selectedRecipe;

        /// <summary>One recipe entry for each recipe in the list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            foreach (var recipe in Recipes)
            {
                var go = new GameObject(recipe.RecipeTitle);
                go.transform.SetParent(transform, false);
                var entry = go.AddComponent<StationRecipeEntry>();
                entry.Recipe = recipe;
                entry.TitleLabel = go.AddComponent<TextMeshProUGUI>();
                entry.TitleLabel.text = recipe.RecipeTitle;
                RecipeEntries.Add(entry);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(ChemistryStation station) => ChemistryStation = station;

        /// <summary>Selects the entry; Begin can be pressed when the station holds its ingredients.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSelectedRecipe(StationRecipeEntry entry)
        {
            selectedRecipe = entry;
            BeginButton.interactable = entry != null && TakeIngredients(entry.Recipe, false) != null;
        }

        /// <summary>Cooks the selected recipe once: its ingredients become mixer items, they leave
        /// their trash, and the product is the station's output.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginTask()
        {
            StationRecipe recipe = selectedRecipe?.Recipe;
            var definitions = recipe == null ? null : TakeIngredients(recipe, true);
            if (definitions == null)
                return;

            var mixerItems = new List<StationItem>();
            foreach (var definition in definitions)
            {
                if (definition.StationItem == null)
                    continue;
                var mixerItem = Object.Instantiate(definition.StationItem.gameObject).GetComponent<StationItem>();
                mixerItem.transform.SetParent(ChemistryStation.transform, false);
                mixerItem.Initialize(definition);
                mixerItems.Add(mixerItem);
            }
            ChemistryStation.CreateTrash(mixerItems);

            ChemistryStation.OutputItem = new ItemInstance(recipe.Product.Item, recipe.Product.Quantity);
        }

        /// <summary>For each ingredient, the definition of an input that covers its quantity, else
        /// null; with take, those quantities leave the station.</summary>
        private System.Collections.Generic.List<StorableItemDefinition> TakeIngredients(StationRecipe recipe, bool take)
        {
            var found = new System.Collections.Generic.List<(ItemInstance Input, int Quantity)>();
            foreach (var ingredient in recipe.Ingredients)
            {
                ItemInstance input = ChemistryStation.InputItems.Find(i => ingredient.Items.Contains(i.Definition) && i.Quantity >= ingredient.Quantity);
                if (input == null)
                    return null;
                found.Add((input, ingredient.Quantity));
            }

            var definitions = new System.Collections.Generic.List<StorableItemDefinition>();
            foreach (var (input, quantity) in found)
            {
                definitions.Add(input.Definition as StorableItemDefinition);
                if (!take)
                    continue;
                input.Quantity -= quantity;
                if (input.Quantity == 0)
                    ChemistryStation.InputItems.Remove(input);
            }
            return definitions;
        }
    }
}
