// Stand-in for HarmonyX's one extra member: Harmony.UnpatchSelf(), handing on to Lib.Harmony's
// UnpatchAll(Id), which removes only the patches registered under this Harmony ID.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
