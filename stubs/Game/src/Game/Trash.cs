// Stand-in for the game's trash: the manager's prefabs and the trash items it spawns. Own code
// written from the mod's and the host's calls.
#if IL2CPP
namespace Il2CppScheduleOne.Trash
#else
namespace ScheduleOne.Trash
#endif
{
    public class TrashItem : MonoBehaviour
    {
        public string Id;

        public string ID => Id;

        /// <summary>The game readies a spawned trash item here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize() => gameObject.SetActive(true);
    }

    public class TrashManager : Singleton<TrashManager>
    {
#if IL2CPP
        public Il2CppReferenceArray<TrashItem> TrashPrefabs;
#else
        public TrashItem[] TrashPrefabs;
#endif
        /// <summary>The trash items spawned in the world.</summary>
        public List<TrashItem> TrashItems = new List<TrashItem>();

        /// <summary>The manager is ready from its Awake; Start has nothing left to do here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Start() { }

        public TrashItem GetTrashPrefab(string id)
        {
            foreach (var prefab in (TrashItem[])TrashPrefabs ?? new TrashItem[0])
            {
                if (prefab != null && prefab.ID == id)
                    return prefab;
            }
            return null;
        }

        /// <summary>Spawns the prefab of that ID, initialises it and returns it; null for an unknown ID.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TrashItem CreateTrashItemInternal(string id, Vector3 position)
        {
            TrashItem prefab = GetTrashPrefab(id);
            if (prefab == null)
                return null;
            var trash = Object.Instantiate(prefab.gameObject).GetComponent<TrashItem>();
            trash.transform.position = position;
            trash.Initialize();
            TrashItems.Add(trash);
            return trash;
        }
    }
}
