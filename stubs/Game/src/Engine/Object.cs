// Stand-in for the Unity engine's object model: objects, game objects, components and transforms,
// kept in memory with nothing drawn. Own code written from the mod's, the game's and the host's
// calls; the engine itself is not rebuilt.
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
#if IL2CPP
        : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
#endif
    {
        internal static int _lastInstanceId;
        internal int _instanceId = ++_lastInstanceId;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;

        public override int GetHashCode() => _instanceId;

        public override string ToString() => name;

        /// <summary>Copies a game object with all its children and components; references inside
        /// the copied hierarchy point at the copy's counterparts.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var map = new System.Collections.Generic.Dictionary<Object, Object>();
            GameObject copy = original.CloneTree(map);
            copy.name = original.name + "(Clone)";
            foreach (var component in map.Values.OfType<Component>())
                component.RemapReferences(map);
            copy.Awaken();
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.DestroyTree();
            }
            else if (obj is Component component && !(obj is Transform))
            {
                component.gameObject.Components.Remove(component);
                component.Destroyed = true;
            }
            else if (!ReferenceEquals(obj, null))
            {
                obj.Destroyed = true;
            }
        }

        /// <summary>Keeps the object's root through scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.Kept = true;
        }

        /// <summary>The first component of type T on an active object.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in GameObject.Live)
            {
                if (!go.activeInHierarchy)
                    continue;
                foreach (var component in go.Components)
                {
                    if (component is T found)
                        return found;
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly System.Collections.Generic.List<GameObject> Live = new System.Collections.Generic.List<GameObject>();
        internal readonly System.Collections.Generic.List<Component> Components = new System.Collections.Generic.List<Component>();
        internal bool Kept;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                Awaken();
        }

        /// <summary>Adds the component; on an active object its Awake runs at once, else at activation.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            if (activeInHierarchy)
                component.Awaken();
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in Components)
            {
                if (component is T found)
                    return found;
            }
            return null;
        }

        /// <summary>Components of type T on this object and its descendants.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new System.Collections.Generic.List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(System.Collections.Generic.List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(Components.OfType<T>());
            foreach (var child in transform.Children)
                child.gameObject.Collect(found, includeInactive);
        }

        internal void Awaken()
        {
            if (!activeInHierarchy)
                return;
            foreach (var component in Components.ToArray())
                component.Awaken();
            foreach (var child in transform.Children.ToArray())
                child.gameObject.Awaken();
        }

        internal GameObject CloneTree(System.Collections.Generic.Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf, hideFlags = hideFlags };
            copy.transform.position = transform.position;
            copy.transform.localScale = transform.localScale;
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (var component in Components)
            {
                if (component is Transform)
                    continue;
                Component clone = component.CloneFor(copy);
                copy.Components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in transform.Children)
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray())
                child.gameObject.DestroyTree();
            foreach (var component in Components)
                component.Destroyed = true;
            Destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        private bool _awoken;
        internal bool Started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Awaken()
        {
            if (_awoken)
                return;
            _awoken = true;
            SendMessage("Awake");
        }

        /// <summary>Calls the engine message (Awake, Start) that this component's class declares.</summary>
        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }

        internal Component CloneFor(GameObject owner)
        {
            var clone = (Component)MemberwiseClone();
            clone._instanceId = ++_lastInstanceId;
            clone.gameObject = owner;
            clone._awoken = false;
            clone.Started = false;
            clone.OnCloned();
            return clone;
        }

        /// <summary>What a copy must not share with its original.</summary>
        internal virtual void OnCloned() { }

        /// <summary>Gives the copy arrays and lists of its own, and points references at the copied
        /// hierarchy's counterparts.</summary>
        internal void RemapReferences(System.Collections.Generic.Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Object reference && map.TryGetValue(reference, out var counterpart))
                    {
                        field.SetValue(this, counterpart);
                    }
                    else if (value is System.Collections.IList list)
                    {
                        var copy = list is Array array ? (System.Collections.IList)array.Clone() : (System.Collections.IList)Activator.CreateInstance(list.GetType());
                        for (int i = 0; i < list.Count; i++)
                        {
                            object element = list[i] is Object o && map.TryGetValue(o, out var mapped) ? mapped : list[i];
                            if (copy is Array)
                                copy[i] = element;
                            else
                                copy.Add(element);
                        }
                        field.SetValue(this, copy);
                    }
                }
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component
    {
        internal readonly System.Collections.Generic.List<Transform> Children = new System.Collections.Generic.List<Transform>();

        public Transform parent { get; private set; }

        public Transform root => parent == null ? this : parent.root;

        public int childCount => Children.Count;

        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform GetChild(int index) => Children[index];

        /// <summary>The direct child of that name, else null.</summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }
}
