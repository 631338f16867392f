// Stand-in for HarmonyX's Harmony.PatchAll(Type) (the loader ships HarmonyX; NuGet's Lib.Harmony lacks it).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches declared by one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
