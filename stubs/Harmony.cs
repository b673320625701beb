// Stand-in for HarmonyX's PatchAll(Type), which Lib.Harmony lacks: every stacked [HarmonyPatch]
// target of each method in the type gets that method as a prefix or postfix, patched by Lib.Harmony.
using System;
using System.Reflection;

namespace HarmonyLib
{
  public static class HarmonyXExtensions
  {
    public static void PatchAll(this Harmony harmony, Type type)
    {
      foreach (var method in type.GetMethods(AccessTools.all | BindingFlags.DeclaredOnly))
      {
        var patch = new HarmonyMethod(method);
        bool postfix = method.IsDefined(typeof(HarmonyPostfix));
        foreach (var target in method.GetCustomAttributes<HarmonyPatch>())
        {
          var original = AccessTools.Method(target.info.declaringType, target.info.methodName, target.info.argumentTypes);
          harmony.Patch(original, prefix: postfix ? null : patch, postfix: postfix ? patch : null);
        }
      }
    }
  }
}
