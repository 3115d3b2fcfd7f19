using System;
using System.Runtime.CompilerServices;
using MelonLoader;
using ScheduleOne;
using ScheduleOne.DevUtilities;
using SuperGrow.Patches;
using SuperGrow.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(SuperGrow.Core), Constants.MOD_NAME, Constants.MOD_VERSION, Constants.MOD_AUTHOR)]
[assembly: MelonGame(Constants.Game.GAME_STUDIO, Constants.Game.GAME_NAME)]

namespace SuperGrow
{
    public class Core : MelonMod
    {
        private bool _itemsInitialized = false;
        private int _nextInitAttemptTick = 0;
        private const int InitAttemptIntervalMs = 250;
#if IL2CPP
        private const bool IsIl2CppBuild = true;
#else
        private const bool IsIl2CppBuild = false;
#endif
        private bool _disabled;
        private bool _loggedUpdateException;

        public static Core? Instance { get; private set; }

        public override void OnInitializeMelon()
        {
            Instance = this;
            if (MelonUtils.IsGameIl2Cpp() != IsIl2CppBuild)
            {
                _disabled = true;
                var expectedBuild = MelonUtils.IsGameIl2Cpp() ? "SuperGrow_Il2Cpp.dll" : "SuperGrow_Mono.dll";
                MelonLogger.Error($"Wrong SuperGrow build for this game runtime. Remove this DLL and install {expectedBuild} instead. SuperGrow is disabled.");
                return;
            }

            SuperGrowSettings.Initialize();
           
            MelonLogger.Msg("[SuperGrow v1.3.5] Initialized.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (_disabled)
                return;

            if (sceneName == "Menu")
            {
                _itemsInitialized = false;
                _nextInitAttemptTick = 0;
                ChemistryStationPatches.Reset();
            }
        }

        public override void OnUpdate()
        {
            if (_disabled)
                return;

            try
            {
                UpdateItemInitialization();
            }
            catch (Exception ex)
            {
                if (!_loggedUpdateException)
                {
                    _loggedUpdateException = true;
                    MelonLogger.Error($"SuperGrow update failed: {ex.GetType().Name}: {ex.Message}");
                    MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
private void UpdateItemInitialization()
        {
            if (!Singleton<ScheduleOne.Registry>.InstanceExists)
                return;

            // Fast path: already created.
            if (_itemsInitialized && Registry.GetItem("supergrow") != null)
                return;

            if (Registry.GetItem("supergrow") != null)
            {
                _itemsInitialized = true;
                return;
            }

            if (!ShouldAttemptInitNow())
                return;

            _itemsInitialized = false;

            // Custom game contents may not be ready yet at early scene load.
            if (!SuperGrowWorldState.IsRegistryReady())
            {
                return;
            }

            Features.SuperGrowCreator.CreateSuperGrowItem();
            _itemsInitialized = Registry.GetItem("supergrow") != null;
        }

        private bool ShouldAttemptInitNow()
        {
            int now = Environment.TickCount;
            int delta = now - _nextInitAttemptTick;
            if (_nextInitAttemptTick != 0 && delta < 0)
                return false;

            _nextInitAttemptTick = now + InitAttemptIntervalMs;
            return true;
        }
    }
}
