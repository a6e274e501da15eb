/*
 * Drives game methods on a player from Host.Spawn and reads the logged stats back through
 * Host.Stat, checking both what counts and what is left out. Keys read like
 * single|target:$item_bread|crafted for one target and total||crafted for the sum. Time stats
 * depend on Host.Frames advancing the engine and on Host.Save writing out what is buffered. The
 * order of frames, saves and state changes in the time test therefore sets its expected values.
 */
using UnityEngine;
using ValheimStatsLogger;
using Xunit;

namespace StatsLoggerTests
{
    /// <summary>
    /// Jobs 13 and 23 to 27: time spent, guardian power, interactions, items, projectiles and other
    /// actions, through the game methods the plug-in patches and the frames the engine runs.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// Something to interact with that shows no hover name.
        /// </summary>
        private class Lever : MonoBehaviour, Interactable
        {
            /// <summary>
            /// Answers every interaction with true, but with no hover name the plug-in has nothing
            /// to count it under.
            /// </summary>
            public bool Interact(Humanoid user, bool hold, bool alt) => true;
        }

        [Fact]
        public void TimeInEachStateIsBufferedAndFlushedAfterFiveSecondsOrOnSave()
        {
            Player player = Host.Spawn();
            player.m_swimming = player.m_sneaking = player.m_crouching = player.m_sitting = player.m_safeInHome = player.m_pvp = player.m_running = true;
            // m_sleeping is never set, yet Sleeping below still reaches 7 seconds, so that state
            // follows InBed.
            player.m_inBed = player.m_encumbered = player.m_inShelter = player.m_inInterior = player.m_placeMode = true;
            player.m_currentBiome = Biome.Swamp;
            player.m_seman.AddStatusEffect(new StatusEffect { m_name = "$se_wet_name" });
            // The ship's trigger sees the player's collider, so Shipping time runs from
            // OnTriggerEnter to OnTriggerExit.
            Collider body = player.gameObject.AddComponent<Collider>();
            Ship ship = new GameObject("Karve").AddComponent<Ship>();
            Vagon cart = new GameObject("Cart").AddComponent<Vagon>();
            ship.OnTriggerEnter(body);
            cart.AttachTo(player);
            // Saving first empties the buffer, so total is the baseline before any frame runs.
            Host.Save();
            float total = Host.Stat("total||time");

            // Two one-second frames stay buffered: the stat does not move until the next save adds
            // both.
            Host.Frames(2, 1f);
            Assert.Equal(total, Host.Stat("total||time"));
            Host.Save();
            Assert.Equal(total + 2f, Host.Stat("total||time"));

            ship.OnTriggerExit(body);
            cart.Detach();
            // Ship and cart are left before these frames, so Shipping and Carting keep their 2
            // seconds while the other states keep counting.
            Host.Frames(6, 1f);

            // Worked: 2 saved seconds plus 5 flushed once the buffer holds five seconds; the sixth
            // frame's second is still buffered, giving 7 rather than 8.
            Assert.Equal(total + 7f, Host.Stat("total||time"));
            foreach (string state in new[] { "Swimming", "Sneaking", "Crouching", "Sitting", "SafeAtHome", "PvPModeEnabled", "Running", "Sleeping", "Encumbered", "Sheltered", "Inside", "Building" })
            {
                Assert.Equal(7f, Host.Stat("single|target:" + state + "|time"));
            }
            Assert.Equal(2f, Host.Stat("single|target:Shipping|time"));
            Assert.Equal(2f, Host.Stat("single|target:Carting|time"));
            Assert.Equal(7f, Host.Stat("single|target:Swamp|biome"));
            Assert.Equal(7f, Host.Stat("single|target:$se_wet_name|statuseffect"));
            // Only a lower bound is asserted here, as no death or hit happens in this test.
            Assert.True(Host.Stat("single|target:LastDeath|time") >= 7f);
            Assert.True(Host.Stat("single|target:LastDamageTaken|time") >= 7f);
        }

        [Fact]
        public void GuardianPowerCountsOnlyWhenUsed()
        {
            Player player = Host.Spawn();
            // With no m_guardianSE the stub refuses, and nothing is counted.
            Assert.False(player.ActivateGuardianPower());
            player.m_guardianSE = new StatusEffect { m_name = "GP_Eikthyr" };

            Assert.True(player.ActivateGuardianPower());
            // The second call set a 1200-second cooldown, so this third call is refused and only
            // the middle call counts as a use.
            Assert.False(player.ActivateGuardianPower());

            Assert.Equal(1f, Host.Stat("single|target:GP_Eikthyr|usedpower"));
            Assert.Equal(1f, Host.Stat("total||usedpower"));
        }

        [Fact]
        public void InteractionsCountPerHoverName()
        {
            Player player = Host.Spawn();
            Door door = new GameObject("door").AddComponent<Door>();
            door.m_name = "$piece_wooddoor";
            GameObject handle = new GameObject("handle");
            handle.transform.parent = door.transform;

            // The handle has no Interactable of its own; GetComponentInParent reaches the door
            // through the parent, so the door opens and counts under its m_name.
            player.Interact(handle, false, false);
            player.Interact(new GameObject("lever").AddComponent<Lever>().gameObject, false, false);
            // The lever has no hover name and the rock has nothing to interact with, so neither
            // adds to the total of 1.
            player.Interact(new GameObject("rock"), false, false);

            Assert.True(door.m_open);
            Assert.Equal(1f, Host.Stat("single|target:$piece_wooddoor|interacted"));
            Assert.Equal(1f, Host.Stat("total||interacted"));
        }

        [Fact]
        public void ItemsConsumedCraftedPickedUpAndDroppedByThePlayer()
        {
            Player player = Host.Spawn();
            Inventory inventory = player.GetInventory();
            // Only the item crafted under the player's own name counts as crafted, by its stack of
            // 3; an empty crafter name and another's name add nothing.
            ItemDrop.ItemData bread = inventory.AddItem("$item_bread", 3, 1, 0, 0, player.GetPlayerName(), false);
            inventory.AddItem("$item_bread", 2, 1, 0, 0, "", false);
            inventory.AddItem("$item_bread", 2, 1, 0, 0, "Other", false);
            ItemDrop.ItemData stone = Host.Item("$item_stone", 20);

            Assert.True(player.ConsumeItem(inventory, bread));
            // A fresh item that is not in the inventory can't be removed, so this consume fails
            // and consumed stays at 1.
            Assert.False(player.ConsumeItem(inventory, Host.Item("$item_bread")));
            // The stack of 20 added here is what counts as picked up.
            Assert.True(inventory.AddItem(stone));
            Assert.True(player.DropItem(inventory, stone, 5));
            // 50 is more than the 15 left, so the drop is refused and only the earlier 5 count.
            Assert.False(player.DropItem(inventory, stone, 50));
            // The wood goes into an inventory the player doesn't own, and the last drop is made by
            // another player, so neither is counted.
            new Inventory().AddItem(Host.Item("$item_wood", 10));
            ZNetScene.Spawn<Player>("Player").DropItem(inventory, stone, 1);

            Assert.Equal(3f, Host.Stat("single|target:$item_bread|crafted"));
            Assert.Equal(3f, Host.Stat("total||crafted"));
            Assert.Equal(1f, Host.Stat("total||consumed"));
            Assert.Equal(20f, Host.Stat("single|target:$item_stone|pickedup"));
            Assert.Equal(20f, Host.Stat("total||pickedup"));
            Assert.Equal(5f, Host.Stat("single|target:$item_stone|dropped"));
            Assert.Equal(5f, Host.Stat("total||dropped"));
        }

        [Fact]
        public void ProjectileBurstsCountPerAmmoAndWeapon()
        {
            Player player = Host.Spawn();
            ItemDrop.ItemData bow = Host.Item("Bow");
            ItemDrop.ItemData arrows = Host.Item("$item_arrow_wood", 10);
            player.GetInventory().AddItem(arrows);

            // One burst sends three projectiles but uses one arrow, so each projectilesfired key
            // gets 1 and the stack falls from 10 to 9.
            Host.Capture(() => new Attack(player, bow, arrows) { m_projectiles = 3 }.FireProjectileBurst());
            // A skeleton's burst with no ammo adds nothing.
            new Attack(ZNetScene.Spawn<Humanoid>("Skeleton"), bow, null).FireProjectileBurst();
            Projectile arrow = new GameObject("arrow").AddComponent<Projectile>();
            arrow.Setup(player, arrows);
            arrow.m_spawnOnHit = new GameObject("splinters");
            // Capture returns the written output, which must hold a debug line naming the arrow's
            // item.
            string hit = Host.Capture(() => arrow.OnHit(new GameObject("target").AddComponent<Collider>(), Vector3.zero));

            Assert.Equal(1f, Host.Stat("single|target:$item_arrow_wood,weapon:Bow|projectilesfired"));
            Assert.Equal(1f, Host.Stat("single|weapon:Bow|projectilesfired"));
            Assert.Equal(1f, Host.Stat("total||projectilesfired"));
            Assert.Equal(9, arrows.m_stack);
            Assert.Contains("[DEBUG] $item_arrow_wood", hit);
        }

        [Fact]
        public void PiecesBuiltJumpsTeleportsAndSleepsCountOnSuccess()
        {
            Player player = Host.Spawn();
            Piece wall = new GameObject("wall").AddComponent<Piece>();
            wall.m_name = "$piece_woodwall";

            // Not in place mode, so the stub refuses and nothing is built.
            Assert.False(player.PlacePiece(wall));
            player.m_placeMode = true;
            Assert.True(player.PlacePiece(wall));
            player.OnJump();
            // Another player's jump doesn't count, which leaves total jumps at 1.
            ZNetScene.Spawn<Player>("Player").OnJump();
            Assert.True(player.TeleportTo(new Vector3(100f, 0f, 100f), Quaternion.identity, true));
            player.m_encumbered = true;
            // Refused while encumbered, so only the first teleport counts.
            Assert.False(player.TeleportTo(Vector3.zero, Quaternion.identity, true));
            // Going to sleep and waking again counts as one sleep.
            player.SetSleeping(true);
            player.SetSleeping(false);

            Assert.Equal(1f, Host.Stat("single|target:$piece_woodwall|built"));
            Assert.Equal(1f, Host.Stat("total||built"));
            Assert.Equal(1f, Host.Stat("total||jumps"));
            Assert.Equal(1f, Host.Stat("total||teleported"));
            Assert.Equal(1f, Host.Stat("total||sleeps"));
        }
    }
}
