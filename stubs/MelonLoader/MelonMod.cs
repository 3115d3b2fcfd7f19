// Stand-in for the mod loader's API (MelonLoader), as the SuperGrow builds, the example and the
// tests call it. Own code written from those callers; the loader itself is not rebuilt.
using System;

namespace MelonLoader
{
    /// <summary>The base of a mod: the loader creates it and calls these at their moments.</summary>
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    /// <summary>Names the mod's class, name, version and author.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    /// <summary>Names the game (developer and name) that the mod is for.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }

    public static class MelonUtils
    {
        private static bool _gameIsIl2Cpp;

        /// <summary>The host sets the game's runtime before it loads mods.</summary>
        public static void SetGameRuntime(bool il2Cpp) => _gameIsIl2Cpp = il2Cpp;

        public static bool IsGameIl2Cpp() => _gameIsIl2Cpp;
    }
}
