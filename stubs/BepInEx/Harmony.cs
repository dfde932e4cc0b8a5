// Stand-in for the part of BepInEx's own Harmony build that Lib.Harmony 2.4.3 lacks: UnpatchSelf,
// which undoes every patch made by this Harmony instance.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
