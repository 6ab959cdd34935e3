/*
 * Stand-in for the two HarmonyX members the plug-in calls, which Lib.Harmony lacks. They hand on to
 * Lib.Harmony and read the patch attributes as HarmonyX does: every HarmonyPatch attribute on a
 * patch method is a target of its own.
 */
using System;
using System.Reflection;

namespace HarmonyLib
{
	public static class HarmonyXExtensions
	{
		/// <summary>Patches each target that a method of the type names, as the prefix, postfix, transpiler or finalizer its attribute makes it.</summary>
		public static void PatchAll(this Harmony harmony, Type type)
		{
			foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
			{
				HarmonyMethod patch = new HarmonyMethod(method);
				foreach (HarmonyPatch target in method.GetCustomAttributes<HarmonyPatch>())
				{
					// HarmonyPatch has already made the Ref and Out argument types by-ref.
					HarmonyMethod info = target.info;
					MethodBase original = AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes);
					if (original == null) throw new MissingMethodException(info.declaringType + "." + info.methodName);
					harmony.Patch(original,
						method.IsDefined(typeof(HarmonyPrefix)) ? patch : null,
						method.IsDefined(typeof(HarmonyPostfix)) ? patch : null,
						method.IsDefined(typeof(HarmonyTranspiler)) ? patch : null,
						method.IsDefined(typeof(HarmonyFinalizer)) ? patch : null);
				}
			}
		}

		/// <summary>Removes every patch this instance made.</summary>
		public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
	}
}
