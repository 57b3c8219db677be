// Stand-in for the part of HarmonyX (the Harmony fork that BepInEx ships) that the plug-in calls
// and Lib.Harmony lacks: Harmony.UnpatchSelf, handed on to Lib.Harmony's UnpatchAll for this
// instance's id. It sits in the global namespace so that it is in scope wherever Harmony is, as an
// instance method would be.
public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
