// Stand-in for the game's registry and item framework: what the mod reads, clones and registers.
// Own code written from the mod's and the host's calls; the game itself is not rebuilt.
#if IL2CPP
namespace Il2CppScheduleOne.DevUtilities
#else
namespace ScheduleOne.DevUtilities
#endif
{
    /// <summary>One instance of T, set from its Awake until it is destroyed.</summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance => _instance == null ? null : _instance;

        public static bool InstanceExists => _instance != null;

        protected virtual void Awake() => _instance = (T)this;
    }
}

#if IL2CPP
namespace Il2CppScheduleOne
#else
namespace ScheduleOne
#endif
{
    /// <summary>The game's item registry: every item definition, found by ID.</summary>
    public class Registry : Singleton<Registry>
    {
        public List<ItemDefinition> ItemRegistry = new List<ItemDefinition>();

        public static ItemDefinition GetItem(string id)
        {
            if (!InstanceExists)
                return null;
            foreach (var item in Instance.ItemRegistry)
            {
                if (item != null && item.ID == id)
                    return item;
            }
            return null;
        }

        public void AddToRegistry(ItemDefinition item) => ItemRegistry.Add(item);

        /// <summary>The registry is ready from its Awake; Start has nothing left to do here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Start() { }
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.Core.Items.Framework
#else
namespace ScheduleOne.Core.Items.Framework
#endif
{
    public enum EItemCategory
    {
        Growing,
        Ingredient
    }

    public enum ELegalStatus
    {
        Legal
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.ItemFramework
#else
namespace ScheduleOne.ItemFramework
#endif
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public EItemCategory Category;
        public int StackLimit = 10;
        public bool AvailableInDemo = true;
        public bool UsableInFilters = true;
        public float ResellMultiplier = 0.5f;
        public List<string> ShopCategories = new List<string>();
        public ELegalStatus legalStatus;
        public float BasePurchasePrice;
        public Equippable Equippable;
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public StoredItem StoredItem;
        public StationItem StationItem;
    }

    public class AdditiveDefinition : StorableItemDefinition
    {
        public Material DisplayMaterial { get; set; }
        public float QualityChange { get; set; }
        public float YieldMultiplier { get; set; }
        public float InstantGrowth { get; set; }
    }

    public class ItemInstance
    {
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public ItemDefinition Definition { get; }
        public int Quantity { get; set; }
    }
}
