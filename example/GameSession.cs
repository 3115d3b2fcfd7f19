// One session of the game with the mod loaded: the loader, the game's content, scene loads and
// frames, as the example and the tests run them.
using UnityEngine.SceneManagement;

namespace SuperGrow.Example
{
    public sealed class GameSession
    {
#if IL2CPP
        public const bool GameIsIl2Cpp = true;
        public const string ModFile = "SuperGrow_Il2Cpp.dll";
#else
        public const bool GameIsIl2Cpp = false;
        public const string ModFile = "SuperGrow_Mono.dll";
#endif
        public readonly ModLoader Loader;
        public readonly GameContent Content = new GameContent();
        public MainScene Main { get; private set; }

        /// <summary>Starts the game with the mod; wrongRuntime makes the loader report the other runtime.</summary>
        public GameSession(bool wrongRuntime = false)
        {
            Loader = new ModLoader(System.IO.Path.Combine(AppContext.BaseDirectory, ModFile), GameIsIl2Cpp != wrongRuntime);
        }

        public void LoadMenu()
        {
            SceneManager.LoadScene("Menu");
            Main = null;
            Loader.SceneWasLoaded(0, "Menu");
        }

        public MainScene LoadMain()
        {
            SceneManager.LoadScene("Main");
            Main = Content.BuildMainScene();
            Loader.SceneWasLoaded(1, "Main");
            return Main;
        }

        /// <summary>One frame: the engine starts what is new, then the mod's OnUpdate.</summary>
        public void Frame()
        {
            Application.RunFrame();
            Loader.Update();
        }

        /// <summary>Frames, about 60 a second, until done is true or the time is up.</summary>
        public bool RunFramesUntil(Func<bool> done, int milliseconds = 2000)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            do
            {
                Frame();
                if (done())
                    return true;
                System.Threading.Thread.Sleep(16);
            }
            while (clock.ElapsedMilliseconds < milliseconds);
            return false;
        }

        public void Quit()
        {
            Loader.Quit();
            Application.Quit();
        }
    }
}
