/*
 * Counts the local player's item activity: items consumed, crafted, picked up and dropped, each
 * under the item name and in a total. Four postfixes read the original method's result and count
 * only when it succeeded. Crafting and pickup both hook Inventory.AddItem but target different
 * overloads, selected by their parameter lists.
 */
using HarmonyLib;
using static ValheimStatsLogger.StatsLogger;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class Items
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static void PlayerConsume(ref Player __instance, Inventory inventory, ItemDrop.ItemData item, bool __result)
        {
            // Consumption adds one per successful call, whatever the size of the stack.
            if (!IsLocalPlayer(__instance)) return;
            if (__result)
            {
                Stats.UpdateSingle(Settings.LogActions.Consumed, item.m_shared.m_name, 1);
                Stats.UpdateTotal(Settings.LogActions.Consumed, 1);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(bool) })]
        private static void PlayerCraft(ref Inventory __instance, string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, ItemDrop.ItemData __result)
        {
            // IsLocalPlayerInventory filters out containers and other players' inventories.
            if (!IsLocalPlayerInventory(__instance)) return;
            // An add counts as crafted only when the new item names the local player as crafter. A
            // null crafterName fails because null?.Length > 0 is false, and an empty name fails
            // too. The count is by stack, so crafting 20 arrows adds 20.
            if (__result != null && (crafterName?.Length > 0) && crafterName == Player.m_localPlayer.GetPlayerName())
            {
                Stats.UpdateSingle(Settings.LogActions.Crafted, __result.m_shared.m_name, stack);
                Stats.UpdateTotal(Settings.LogActions.Crafted, stack);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        private static void PlayerPickup(ref Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsLocalPlayerInventory(__instance)) return;
            if (__result && item != null)
            {
                // This overload carries no amount, so the item's own stack size is what gets
                // added.
                Stats.UpdateSingle(Settings.LogActions.PickedUp, item.m_shared.m_name, item.m_stack);
                Stats.UpdateTotal(Settings.LogActions.PickedUp, item.m_stack);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        private static void PlayerDropItem(ref Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            if (!IsLocalPlayer(__instance)) return;
            if (__result && item != null)
            {
                // Drops use the requested amount rather than item.m_stack, so dropping 10 from a
                // stack of 50 logs 10.
                Stats.UpdateSingle(Settings.LogActions.Dropped, item.m_shared.m_name, amount);
                Stats.UpdateTotal(Settings.LogActions.Dropped, amount);
            }
        }
    }
}
