/*
 * Checks how the plugin counts hits on, and destruction of, trees, logs, building pieces,
 * destructibles and rocks, using the triggers its transpilers put into the game's damage code.
 * Each test arms the player, spawns the object, calls its Damage method with hits from Host.Hit
 * and reads the counters back. Attack and destroyed counts are keyed by target and weapon. Damage
 * done is also kept by target alone and as a total. Objects owned by another client follow the
 * same confirm-then-credit path as creatures: a damage text at the hit point confirms the hit, and
 * the ZDO's destruction credits it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;

namespace StatsLoggerTests
{
    /// <summary>
    /// Jobs 18 to 21: trees, logs, building pieces, destructibles and rocks, counted by the triggers
    /// the transpilers put into the game's RPC_Damage (MineRock5: DamageArea).
    /// </summary>
    public class ObjectTests
    {
        /// <summary>
        /// Spawns the local player and puts the named item in its right hand, which becomes the
        /// weapon tag.
        /// </summary>
        private static Player Armed(string weapon)
        {
            Player player = Host.Spawn();
            player.m_rightItem = Host.Item(weapon);
            return player;
        }

        private static WearNTear Wall(string pieceName)
        {
            // Without a Piece, the target tag is this name with (Clone) stripped, giving
            // wood_wall; with a Piece, its m_name is used instead.
            GameObject go = new GameObject("wood_wall(Clone)");
            go.AddComponent<ZNetView>();
            if (pieceName != null)
            {
                go.AddComponent<Piece>().m_name = pieceName;
            }
            return go.AddComponent<WearNTear>();
        }

        [Fact]
        public void TreeHitsAndTheFellingHitCount()
        {
            Player player = Armed("Axe");
            TreeBase tree = ZNetScene.Spawn<TreeBase>("Beech");

            for (int i = 0; i < 3; i++)
            {
                // Three hits of 25 each count as a tree attack and add to damage done, 75 in
                // total. The tree is cut within them, so treescut is 1.
                tree.Damage(Host.Hit(player, 25f));
            }

            Assert.Equal(3f, Host.Stat("single|target:Beech,weapon:Axe|treeattacks"));
            Assert.Equal(75f, Host.Stat("single|target:Beech|treedamagedone"));
            Assert.Equal(1f, Host.Stat("single|target:Beech,weapon:Axe|treescut"));
            Assert.Equal(1f, Host.Stat("total||treescut"));
        }

        [Fact]
        public void LogHitsAndItsBreakingCountAsObjects()
        {
            Player player = Armed("Axe");
            TreeLog log = ZNetScene.Spawn<TreeLog>("Beech_log");

            // Logs count under the object stats, not the tree ones; the second hit breaks the log,
            // and the game object is gone afterwards.
            Host.Capture(() => log.Damage(Host.Hit(player, 25f)));
            log.Damage(Host.Hit(player, 25f));

            Assert.Equal(2f, Host.Stat("single|target:Beech_log,weapon:Axe|objectattacks"));
            Assert.Equal(50f, Host.Stat("total||objectdamagedone"));
            Assert.Equal(1f, Host.Stat("single|target:Beech_log|objectsdestroyed"));
            Assert.False(log);
        }

        [Fact]
        public void PieceDamageAppliedAndItsDestructionCountByPieceName()
        {
            Player player = Armed("Hammer");
            WearNTear wall = Wall("$piece_woodwall");

            // Two hits of 60 destroy the wall, giving 60 + 60 = 120 structure damage, and the
            // destruction is credited under the Piece's name and the weapon.
            wall.Damage(Host.Hit(player, 60f));
            wall.Damage(Host.Hit(player, 60f));

            Assert.Equal(2f, Host.Stat("single|target:$piece_woodwall,weapon:Hammer|structureattacks"));
            Assert.Equal(120f, Host.Stat("total||structuredamagedone"));
            Assert.Equal(1f, Host.Stat("single|target:$piece_woodwall,weapon:Hammer|structuresdestroyed"));
            Assert.False(wall);
        }

        [Fact]
        public void PieceFinishedByAnotherAttackerOrAfterTheClaimExpiredIsNotCredited()
        {
            Player player = Armed("Hammer");
            WearNTear first = Wall(null);
            WearNTear second = Wall(null);
            Humanoid troll = ZNetScene.Spawn<Humanoid>("Troll");

            // The player hits the first wall, then the troll finishes it, and the player is not
            // credited with the destruction.
            first.Damage(Host.Hit(player, 60f));
            first.Damage(Host.Hit(troll, 60f));
            second.Damage(Host.Hit(player, 60f));
            // The second wall's claim is aged 6 seconds and cleanup is forced due, so one frame
            // drops the claim before the attacker-less hit breaks the wall.
            Structures.LastAttackedByPlayer[second.GetInstanceID()].Time = DateTime.Now.AddSeconds(-6);
            Structures.LastCleanup = DateTime.MinValue;
            Host.Frames(1, 0.1f);
            second.Damage(Host.Hit(null, 60f));

            Assert.False(first);
            Assert.False(second);
            // Both player hits still count as attacks, under wood_wall because neither wall has a
            // Piece, but no destruction is credited.
            Assert.Equal(2f, Host.Stat("single|target:wood_wall,weapon:Hammer|structureattacks"));
            Assert.Equal(0f, Host.Stat("total||structuresdestroyed"));
        }

        [Fact]
        public void DestructibleHitsAndItsDestructionCount()
        {
            Player player = Armed("Club");
            Destructible pot = ZNetScene.Spawn<Destructible>("Pot");

            Host.Capture(() => pot.Damage(Host.Hit(player, 10f)));
            pot.Damage(Host.Hit(player, 10f));

            Assert.Equal(2f, Host.Stat("single|target:Pot,weapon:Club|objectattacks"));
            Assert.Equal(20f, Host.Stat("single|target:Pot|objectdamagedone"));
            Assert.Equal(1f, Host.Stat("single|target:Pot,weapon:Club|objectsdestroyed"));
        }

        [Fact]
        public void RockHitsAndMiningItOutCount()
        {
            Player player = Armed("Pickaxe");
            MineRock5 rock = ZNetScene.Spawn<MineRock5>("rock");
            rock.m_name = "$piece_deposit_copper";

            // MineRock5 is counted from DamageArea: two hits of 60 give 120 rock damage, and the
            // second mines the rock out.
            rock.Damage(Host.Hit(player, 60f));
            rock.Damage(Host.Hit(player, 60f));

            Assert.Equal(2f, Host.Stat("single|target:$piece_deposit_copper,weapon:Pickaxe|rockattacks"));
            Assert.Equal(120f, Host.Stat("total||rockdamagedone"));
            Assert.Equal(1f, Host.Stat("single|target:$piece_deposit_copper,weapon:Pickaxe|rocksmined"));
            Assert.False(rock);

            MineRock small = new GameObject("small").AddComponent<MineRock>();
            small.m_name = "$piece_rock";
            // A plain MineRock hit through RPC_Hit prints a line with its name and damage.
            // Together with the attacker-less hit, total rock attacks stay at the 2 from the
            // MineRock5.
            Assert.Contains("MineRock $piece_rock  10", Host.Capture(() => small.RPC_Hit(0, Host.Hit(player, 10f))));
            small.RPC_Hit(0, Host.Hit(null, 10f));
            Assert.Equal(2f, Host.Stat("total||rockattacks"));
        }

        [Fact]
        public void RockDestroyTriggerGoesRightBeforeTheReturnedTrueAndTakesItsBranches()
        {
            // A labelled push of true followed by a return stands for the method's return true;
            // the label is a branch target that must not skip the trigger.
            var returnTrue = new CodeInstruction(OpCodes.Ldc_I4_1) { labels = { default(Label) } };
            var codes = Mining.MineRock5_DamageArea_DamageAndDestroy.Transpiler(new[] { new CodeInstruction(OpCodes.Nop), returnTrue, new CodeInstruction(OpCodes.Ret) }).ToList();

            // The transpiler inserts loads of argument 0 and argument 2 and a call to
            // DestroyTrigger just before the push of true. It moves the label onto the first
            // inserted instruction, so jumps to the return now pass through the trigger.
            Assert.Equal(new[] { OpCodes.Nop, OpCodes.Ldarg_0, OpCodes.Ldarg_2, OpCodes.Call, OpCodes.Ldc_I4_1, OpCodes.Ret }, codes.Select(code => code.opcode));
            Assert.Equal(nameof(Mining.MineRock5_DamageArea_DamageAndDestroy.DestroyTrigger), ((MethodInfo)codes[3].operand).Name);
            Assert.Single(codes[1].labels);
        }

        [Fact]
        public void HitsByOthersOrWithoutAttackerCountNothing()
        {
            Host.Spawn();
            Humanoid troll = ZNetScene.Spawn<Humanoid>("Troll");

            // A troll and a missing attacker each hit every kind of object with 100 damage, and
            // neither may leave any stat entry.
            foreach (Character attacker in new Character[] { troll, null })
            {
                Host.Capture(() =>
                {
                    ZNetScene.Spawn<TreeBase>("Oak").Damage(Host.Hit(attacker, 100f));
                    ZNetScene.Spawn<TreeLog>("Oak_log").Damage(Host.Hit(attacker, 100f));
                    Wall("$piece_woodwall").Damage(Host.Hit(attacker, 100f));
                    ZNetScene.Spawn<Destructible>("Pot").Damage(Host.Hit(attacker, 100f));
                    ZNetScene.Spawn<MineRock5>("rock").Damage(Host.Hit(attacker, 100f));
                });
            }

            Assert.Empty(StatsLogger.Stats.GetStatsList());
        }

        [Theory]
        [InlineData(typeof(TreeBase), "treeattacks", "treescut")]
        [InlineData(typeof(TreeLog), "objectattacks", "objectsdestroyed")]
        [InlineData(typeof(WearNTear), "structureattacks", "structuresdestroyed")]
        [InlineData(typeof(Destructible), "objectattacks", "objectsdestroyed")]
        [InlineData(typeof(MineRock5), "rockattacks", "rocksmined")]
        public void HitOnObjectAnotherClientOwnsIsConfirmedThenCredited(Type type, string attacks, string destroyed)
        {
            Player player = Armed("Axe");
            GameObject go = new GameObject("Thing");
            // The ZNetView is added before the target component, and owner 2 is set afterwards, so
            // another client owns the object when it is hit.
            ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
            Component target = go.AddComponent(type);
            zdo.SetOwner(2);
            Vector3 point = new Vector3(4f, 5f, 6f);

            // Damage is called by reflection so one test serves every type. The text's 8 is
            // credited instead of the hit's 10, under a weapon-only key whose name swaps attacks
            // for damagedone, such as treedamagedone.
            type.GetMethod("Damage").Invoke(target, new object[] { Host.Hit(player, 10f, point) });
            Host.Capture(() => DamageText.instance.AddInworldText(DamageText.TextType.Normal, point, 5f, 8f, false));
            ZDOMan.instance.HandleDestroyedZDO(zdo.m_uid);

            Assert.Equal(1f, Host.Stat("total||" + attacks));
            Assert.Equal(8f, Host.Stat("single|weapon:Axe|" + attacks.Replace("attacks", "damagedone")));
            Assert.Equal(1f, Host.Stat("total||" + destroyed));
        }
    }
}
