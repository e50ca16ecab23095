// Stand-in for the part of HarmonyX (the Harmony that BepInEx ships) that the plug-in uses on top
// of Lib.Harmony: PatchAll(Type), which applies every patch method declared on one class. Each
// method names its target with [HarmonyPatch]; its kind comes from its attribute or its name.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                HarmonyMethod target = HarmonyMethodExtensions.GetMergedFromMethod(method);
                if (target?.declaringType == null || target.methodName == null) continue;
                MethodBase original = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes)
                    ?? throw new ArgumentException("No method " + target.declaringType.Name + "." + target.methodName + " for " + type.FullName + "." + method.Name);
                var patch = new HarmonyMethod(method);
                harmony.Patch(original,
                    Is<HarmonyPrefix>(method, "Prefix") ? patch : null,
                    Is<HarmonyPostfix>(method, "Postfix") ? patch : null,
                    Is<HarmonyTranspiler>(method, "Transpiler") ? patch : null,
                    Is<HarmonyFinalizer>(method, "Finalizer") ? patch : null);
            }
        }

        static bool Is<T>(MethodInfo method, string name) where T : Attribute
        {
            return method.IsDefined(typeof(T), false) || method.Name == name;
        }
    }
}
