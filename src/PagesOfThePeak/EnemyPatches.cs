using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PagesOfThePeak
{
    // Keep the material unique for our temporary enemy so we never mutate the
    // original prefab or any normal Scoutmaster material.
    [HarmonyPatch(typeof(Scoutmaster), "Start")]
    static class EnemyStartPatch
    {
        static void Prefix(Scoutmaster __instance)
        {
            if (Plugin.Instance == null || !Plugin.Instance.IsOurEnemy(__instance)) return;
            // Copies the material before the stock Start uses it, so our enemy's changes stay off
            // the shared material. EnemyDestroyPatch destroys this copy.
            if (__instance.mat) __instance.mat = new Material(__instance.mat);
        }

        static void Postfix(Scoutmaster __instance)
        {
            if (Plugin.Instance == null || !Plugin.Instance.IsOurEnemy(__instance)) return;
            // Remove our enemy from the stock Scoutmaster registry.
            var list = AccessTools.Field(typeof(Scoutmaster), "AllScoutmasters").GetValue(null) as IList;
            // If the registry field holds null, removal is skipped.
            list?.Remove(__instance);
            Plugin.Instance.AttachCustomVisual(__instance);
        }
    }

    [HarmonyPatch(typeof(Scoutmaster), "OnDestroy")]
    static class EnemyDestroyPatch
    {
        static void Prefix(Scoutmaster __instance)
        {
            if (Plugin.Instance != null && Plugin.Instance.IsOurEnemy(__instance))
            {
                Plugin.Instance.DetachCustomVisual(__instance);
                // Destroys the per-instance copy made in EnemyStartPatch.
                if (__instance.mat) UnityEngine.Object.Destroy(__instance.mat);
            }
        }
    }

    // Our enemy runs its own update instead of the stock Scoutmaster update.
    [HarmonyPatch(typeof(Scoutmaster), "Update")]
    static class EnemyUpdatePatch
    {
        static bool Prefix(Scoutmaster __instance)
        {
            Plugin p = Plugin.Instance;
            if (p == null || !p.IsOurEnemy(__instance)) return true;
            p.EnemyUpdate(__instance);
            // Returning false skips the stock Update for our enemy only.
            return false;
        }
    }

    [HarmonyPatch(typeof(Scoutmaster), "FixedUpdate")]
    static class EnemyPhysicsPatch
    {
        static bool Prefix(Scoutmaster __instance)
        {
            // Our enemy never runs the stock FixedUpdate.
            return Plugin.Instance == null || !Plugin.Instance.IsOurEnemy(__instance);
        }
    }


    // Skip GUIManager.DrowsyFX() while the curse is active and suppression is configured.
    [HarmonyPatch(typeof(GUIManager), "DrowsyFX")]
    static class DrowsyCameraVisualPatch
    {
        static bool Prefix()
        {
            Plugin p = Plugin.Instance;
            if (p == null) return true;
            // The original runs when there is no plugin, the curse is inactive, or the setting is
            // off or missing.
            return !p.IsCurseActive || p.SuppressDrowsyCameraFX == null || !p.SuppressDrowsyCameraFX.Value;
        }
    }

    // Route the amount of PEAK's natural stamina-regen AddStamina call through Plugin.Regen.
    [HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
    static class RegenPatch
    {
        /// <summary>
        /// The parameter order matches the stack at the call site: the amount is already pushed,
        /// and the character is pushed on top of it.
        /// </summary>
        static float Scale(float amount, Character character)
        {
            return Plugin.Instance == null ? amount : Plugin.Instance.Regen(amount, character);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var all = new List<CodeInstruction>(instructions);
            var add = AccessTools.Method(typeof(Character), "AddStamina", new Type[] { typeof(float) });
            int calls = 0;
            foreach (var x in all) if (x.Calls(add)) calls++;
            // Fails the patch instead of scaling the wrong call if the method no longer has
            // exactly one AddStamina call.
            if (calls != 1)
                throw new InvalidOperationException("Natural regen hook changed: expected exactly one AddStamina call.");

            foreach (var x in all)
            {
                if (x.Calls(add))
                {
                    // Push the receiver character, replace the original float argument, then
                    // call the original method.
                    var receiver = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the new first instruction, so jumps that targeted the call
                    // still run the inserted code. Stack: character, amount → character, amount,
                    // character → character, scaled amount → AddStamina.
                    x.MoveLabelsTo(receiver);
                    yield return receiver;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RegenPatch), "Scale"));
                }
                yield return x;
            }
        }
    }
}
