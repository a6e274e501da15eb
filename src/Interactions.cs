using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using static ValheimStatsLogger.StatsLogger;

namespace ValheimStatsLogger
{
    /// <summary>
    /// Counts interactions by the hover name of the object the local player interacts with.
    /// </summary>
    [HarmonyPatch]
    public static class Interactions
    {
        public static void InteractTrigger(GameObject go)
        {
            // Searches up the parent chain, so a child collider still resolves to the hoverable
            // object; objects without one are not counted.
            Hoverable component = go.GetComponentInParent<Hoverable>();
            if (component != null)
            {
                Stats.UpdateSingle(Settings.LogActions.Interacted, component.GetHoverName(), 1);
                Stats.UpdateTotal(Settings.LogActions.Interacted, 1);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        public static class Player_Interact_GameObjects
        {
            // Replacing Generic Method itself doesn't work as Harmony doesnt know what to replace. <T>
            // Instead adding onto the end of it to record. Thus loosing the automatic InteractTrigger() on !Hold events. Which are then dealt with by the manual InteractTrigger(go) after Interact() pass.
            // A little messy, but needs the go to getComponent the right one out of the Generic Method.
            private static MethodInfo miInteract = AccessTools.Method(typeof(Interactable), nameof(Interactable.Interact));
            /// <summary>
            /// Target of the injected call; it takes the GameObject that the inserted ldarg.1 loads.
            /// </summary>
            private static MethodInfo miInteractTrigger = AccessTools.Method(typeof(Interactions), nameof(Interactions.InteractTrigger));
            private static readonly int Inserts = 1;

            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // 0. ldloc.0 // GameObject
                // 1. ldarg.1 // Non-Hold key Pressed
                // 2. brtrue IL_02e6
                // 3. callvirt instance bool InteractBase::Interact(class Humanoid, bool)
                // 4. brfalse.s - (after the IL_02e6)
                int applied = 0;
                // Inserts "ldarg.1; call InteractTrigger" three instructions before the Interact
                // callvirt. The call takes the GameObject argument it loads and leaves the stack
                // as it was, so the Interact call still gets its own arguments.
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].opcode == OpCodes.Callvirt && (MethodInfo)codes[i].operand == miInteract)
                    {
                        // Each insert at i - 3 shifts the callvirt one step forward, so i is
                        // advanced to keep pointing at it and avoid matching it again.
                        codes.Insert(i - 3, new CodeInstruction(OpCodes.Ldarg_1));
                        i++;
                        codes.Insert(i - 3, new CodeInstruction(OpCodes.Call, miInteractTrigger));
                        i++;
                        DebugLogger.Log($"{typeof(Player_Interact_GameObjects)} [Player Interact {miInteractTrigger.Name}] applied.");
                        applied++;
                    }
                }
                // Exactly one match is expected; zero or more than one is logged but the code is
                // still returned.
                if (applied == 0)
                    DebugLogger.LogError($"{typeof(Player_Interact_GameObjects)} [Player Interact] failed.");
                else if (applied != Inserts)
                    DebugLogger.LogWarning($"{typeof(Player_Interact_GameObjects)} [Player Interact] applied {applied}/{Inserts}.");
                return codes.AsEnumerable();
            }
        }
    }
}
