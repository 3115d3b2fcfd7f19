// Stand-in for the engine and the game: the namespaces of each game's build, which the example and
// the tests use too. The Mono game names them ScheduleOne.* and uses .NET lists; the IL2CPP game
// names them Il2CppScheduleOne.* and uses Il2CppSystem lists and Il2CppInterop arrays.
#if IL2CPP
global using Il2CppScheduleOne;
global using Il2CppScheduleOne.Core.Items.Framework;
global using Il2CppScheduleOne.DevUtilities;
global using Il2CppScheduleOne.Equipping;
global using Il2CppScheduleOne.Growing;
global using Il2CppScheduleOne.ItemFramework;
global using Il2CppScheduleOne.ObjectScripts;
global using Il2CppScheduleOne.PlayerScripts;
global using Il2CppScheduleOne.PlayerTasks;
global using Il2CppScheduleOne.PlayerTasks.Tasks;
global using Il2CppScheduleOne.StationFramework;
global using Il2CppScheduleOne.Storage;
global using Il2CppScheduleOne.Trash;
global using Il2CppScheduleOne.UI.Stations;
global using Il2CppInterop.Runtime.InteropTypes.Arrays;
global using Il2CppSystem.Collections.Generic;
#else
global using ScheduleOne;
global using ScheduleOne.Core.Items.Framework;
global using ScheduleOne.DevUtilities;
global using ScheduleOne.Equipping;
global using ScheduleOne.Growing;
global using ScheduleOne.ItemFramework;
global using ScheduleOne.ObjectScripts;
global using ScheduleOne.PlayerScripts;
global using ScheduleOne.PlayerTasks;
global using ScheduleOne.PlayerTasks.Tasks;
global using ScheduleOne.StationFramework;
global using ScheduleOne.Storage;
global using ScheduleOne.Trash;
global using ScheduleOne.UI.Stations;
global using System.Collections.Generic;
#endif
global using System;
global using System.Linq;
global using System.Runtime.CompilerServices;
global using UnityEngine;
global using Object = UnityEngine.Object;
