/*
 * Names for entry types, actions, details and fixed detail strings. Entries keep these as names
 * inside their stored keys and parse them case-insensitively, so renaming a member makes saved
 * entries using the old name fail to parse.
 */
using System;

namespace ValheimStatsLogger
{
	public partial class Settings
    {
		#region Public enums
		public enum LogTypes { Single, Total }

		public enum LogActions
		{
			Dismissed, Kills, UsedPower, Consumed, Deaths, Crafted, Built, Jumps, Sleeps,
			Attacks, TakingHits, PickedUp, Dropped, Teleported, DamageDone, DamageTaken, Destroyed, ObjectDamageDone,
			ObjectAttacks, ObjectsDestroyed, StructureDamageDone, StructureAttacks, StructuresDestroyed, TreeDamageDone,
			TreeAttacks, TreesCut, RockDamageDone, RockAttacks, RocksMined, Time, StatusEffect, Biome,
			Blocks, BlockedDamage, Staggers, Interacted, ProjectilesFired
		}

		/// <summary>
		/// Member names must match the lowercase prefixes target, level and weapon that the update
		/// methods write into keys.
		/// </summary>
		public enum LogDetails { Target, Level, Weapon, Player }

		public enum StringDetailsMisc { Unknown, Tree, TreeLog, EdgeOfTheWorld, Drowning, Gravity }

		public enum StringDetailsTime { Shipping, Swimming, Sneaking, Sitting, SafeAtHome, PvPModeEnabled,
			Running, Sleeping, Crouching, Carting, Encumbered, Sheltered, Inside, Building, LastDeath, LastDamageTaken
		}
		#endregion Public enums
	}
}
