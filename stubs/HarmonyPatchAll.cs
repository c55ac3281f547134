// Stand-in for the one Harmony overload that src/ calls and Lib.Harmony 2.4.3 does not have:
// PatchAll(Type) applies the patches of one patch class. The patching itself is Lib.Harmony's.
using System;

namespace HarmonyLib;

public static class HarmonyPatchAllExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
