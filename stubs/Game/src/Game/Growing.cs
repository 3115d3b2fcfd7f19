// Stand-in for the game's grow pots, pour task, equipped additive, inventory and storage, doing the
// plain part that the mod patches. Own code written from the mod's and the host's calls.
#if IL2CPP
namespace Il2CppScheduleOne.PlayerTasks
#else
namespace ScheduleOne.PlayerTasks
#endif
{
    public class Pourable : MonoBehaviour
    {
        public TrashItem TrashItem;
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.Growing
#else
namespace ScheduleOne.Growing
#endif
{
    public class PourableAdditive : Pourable
    {
        public Color LiquidColor;
    }

    /// <summary>What the additives poured into a pot have done to its plant.</summary>
    public class Plant
    {
        public float GrowthProgress;
        public float YieldMultiplier;
        public float QualityChange;
    }

    public class GrowContainer : MonoBehaviour
    {
#if IL2CPP
        public Il2CppReferenceArray<AdditiveDefinition> AllowedAdditives;
#else
        public AdditiveDefinition[] AllowedAdditives;
#endif
        public Plant Plant;
        private readonly System.Collections.Generic.List<string> _appliedAdditives = new System.Collections.Generic.List<string>();

        /// <summary>The pot is placed: it gets its plant.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeGridItem() => Plant = new Plant();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanApplyAdditive(AdditiveDefinition additiveDef, out string invalidReason)
        {
            var allowed = (AdditiveDefinition[])AllowedAdditives ?? new AdditiveDefinition[0];
            if (allowed.Length > 0 && Array.IndexOf(allowed, additiveDef) < 0)
            {
                invalidReason = "Not allowed in this container";
                return false;
            }
            if (IsAdditiveApplied(additiveDef.ID))
            {
                invalidReason = "Already applied";
                return false;
            }
            invalidReason = string.Empty;
            return true;
        }

        public bool IsAdditiveApplied(string id) => _appliedAdditives.Contains(id);

        public string[] AppliedAdditives => _appliedAdditives.ToArray();

        /// <summary>Records the additive and adds its effects to the plant.</summary>
        public void ApplyAdditive(AdditiveDefinition additive)
        {
            _appliedAdditives.Add(additive.ID);
            Plant.GrowthProgress += additive.InstantGrowth;
            Plant.YieldMultiplier += additive.YieldMultiplier;
            Plant.QualityChange += additive.QualityChange;
        }
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.PlayerTasks.Tasks
#else
namespace ScheduleOne.PlayerTasks.Tasks
#endif
{
    /// <summary>Pours an equipped additive into a pot, then takes the item and leaves its bottle
    /// (when its pourable has trash).</summary>
    public class GrowContainerPourTask
    {
        private readonly GrowContainer _pot;
        private readonly ItemInstance _item;
        private readonly Pourable _pourable;

        public GrowContainerPourTask(GrowContainer pot, ItemInstance item, Pourable pourablePrefab)
        {
            _pot = pot;
            _item = item;
            _pourable = Object.Instantiate(pourablePrefab.gameObject).GetComponent<Pourable>();
        }

        /// <summary>False, with the pot's reason, when the pot refuses the additive.</summary>
        public bool Pour(out string invalidReason)
        {
            var additive = (AdditiveDefinition)_item.Definition;
            if (!_pot.CanApplyAdditive(additive, out invalidReason))
                return false;
            _pot.ApplyAdditive(additive);
            RemoveItem();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveItem()
        {
            PlayerInventory.Instance.RemoveAmountOfItem(_item.Definition.ID, 1);
            if (_pourable.TrashItem != null)
                TrashManager.Instance.CreateTrashItemInternal(_pourable.TrashItem.ID, _pot.transform.position);
            Object.Destroy(_pourable.gameObject);
        }
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.PlayerScripts
#else
namespace ScheduleOne.PlayerScripts
#endif
{
    public class PlayerInventory : Singleton<PlayerInventory>
    {
        public List<ItemInstance> Items = new List<ItemInstance>();

        /// <summary>Takes that many of the item with this ID from the inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAmountOfItem(string ID, int amount = 1)
        {
            ItemInstance item = Items.Find(i => i.Definition.ID == ID);
            if (item == null)
                return;
            item.Quantity -= amount;
            if (item.Quantity <= 0)
                Items.Remove(item);
        }
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.Equipping
#else
namespace ScheduleOne.Equipping
#endif
{
    public class Equippable : MonoBehaviour
    {
        public ItemInstance itemInstance;

        public virtual void Equip(ItemInstance item) => itemInstance = item;
    }

    public class Equippable_Additive : Equippable
    {
        public Pourable PourablePrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Equip(ItemInstance item) => base.Equip(item);
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.Storage
#else
namespace ScheduleOne.Storage
#endif
{
    public class StorableItemInstance : ItemInstance
    {
        public StorableItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
    }

    /// <summary>An item as it stands on a storage shelf.</summary>
    public class StoredItem : MonoBehaviour
    {
        public StorableItemInstance item;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeStoredItem(StorableItemInstance item, Transform parent)
        {
            this.item = item;
            transform.SetParent(parent, false);
        }
    }
}
