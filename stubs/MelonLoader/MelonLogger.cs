// Stand-in for the mod loader's logger (MelonLoader): one console line a message, with the level
// and the name of the calling mod (from its MelonInfo).
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public static class MelonLogger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) => Write("Msg", Assembly.GetCallingAssembly(), txt);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt) => Write("Warning", Assembly.GetCallingAssembly(), txt);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string txt) => Write("Error", Assembly.GetCallingAssembly(), txt);

        private static void Write(string level, Assembly caller, string txt)
        {
            string name = caller.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? caller.GetName().Name;
            Console.WriteLine($"[{level}] [{name}] {txt}");
        }
    }
}
