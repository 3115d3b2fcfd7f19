// The mod loader's part, as MelonLoader does it: load the mod's assembly, create the MelonMod that
// its MelonInfo names, apply its Harmony patches, initialise it, then pass on scene loads and frames.
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using HarmonyLib;
using MelonLoader;

namespace SuperGrow.Example
{
    public sealed class ModLoader
    {
        private readonly Harmony _harmony;

        /// <summary>Each load gets an assembly context of its own, so a new session starts the mod anew.</summary>
        public ModLoader(string modFile, bool gameIsIl2Cpp)
        {
            MelonUtils.SetGameRuntime(gameIsIl2Cpp);
            byte[] image = File.ReadAllBytes(modFile);
            using (var pe = new PEReader(new MemoryStream(image)))
            {
                // Harmony finds patch methods again by their module's id: a new id for each load
                // keeps the sessions of one process (the tests) apart.
                MetadataReader metadata = pe.GetMetadataReader();
                byte[] mvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
                Guid.NewGuid().ToByteArray().CopyTo(image, image.AsSpan().IndexOf(mvid));
            }
            Assembly assembly = new AssemblyLoadContext(modFile).LoadFromStream(new MemoryStream(image));
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(modFile + " has no MelonInfo: the loader cannot start it");
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _harmony = new Harmony(assembly.GetName().Name);
            _harmony.PatchAll(assembly);
            Mod.OnInitializeMelon();
        }

        public MelonMod Mod { get; }

        public void SceneWasLoaded(int buildIndex, string sceneName) => Mod.OnSceneWasLoaded(buildIndex, sceneName);

        public void Update() => Mod.OnUpdate();

        /// <summary>At quit the loader saves the preferences; its patches go with the process.</summary>
        public void Quit()
        {
            MelonPreferences.Save();
            _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
