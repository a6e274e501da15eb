/*
 * Keeps one character's running statistics in memory, records updates to them, saves them as a
 * versioned binary file with rotating backups, reads and writes a small key=value settings file,
 * and posts milestone announcements. The update methods build an entry key of the form
 * type|target|action. They either add to the matching entry at once or sum into TimeBuffer, which
 * BurstUpdate flushes into the entries after five seconds and SaveFile flushes on every save.
 * LoadFile or ResetData must run first; until then each update is dropped with a warning. Each
 * applied update sets HasChanges, which SaveFile and AutoSave check before writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimStatsLogger
{
	public partial class Settings
	{
		/// <summary>
		/// Reflection flags wide enough to reach private instance members of game types; used to
		/// read Player.m_head and WearNTear.m_piece and to call AddString on Chat and Console.
		/// </summary>
		private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic; //InstanceMethodFlags

		private CharacterStats StatsInformation;
		/// <summary>
		/// Backups rotate through the suffixes bkp1 to bkp3; BackupsPointer names the next one to
		/// overwrite and starts at 1 in every new instance.
		/// </summary>
		private int BackupsMax = 3;
		private int BackupsPointer = 1;
		private readonly static string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "selvevo", "ValheimStatsLogger");
		private readonly static string FilenameSettings = Path.Combine(AppDataPath, "settings.cfg");
		private readonly static string FileExt = "dat";
		/// <summary>
		/// Format number written first in each data file; LoadFile reads the current layout only
		/// when the stored number equals this, converts version 1 and sets other versions aside.
		/// </summary>
		private const int CurrentDataVersion = 2;

		public bool AnnounceChat;
		public int AnnounceIntervalMinutes = 5;
		/// <summary>
		/// Starts at construction time, so the cooldown in CheckAnnounce blocks any announcement
		/// during the first AnnounceIntervalMinutes.
		/// </summary>
		public DateTime LastAnnounce = DateTime.Now;
		public bool AnnounceConsole = true;
		public bool AnnounceEffect = true;

		/// <summary>
		/// Set on every SaveFile call, changed or not, so AutoSave measures its interval from the
		/// last attempt.
		/// </summary>
		private DateTime LastSave = DateTime.Now;
		private readonly int AutoSaveIntervalMinutes = 15;
		private bool HasChanges = false;
		public bool HideDeathStats;
		public bool DebugMessagesInUnityConsole;
		public bool ResetFlag;
		public bool HiddenLogLevelFound;

		/// <summary>
		/// Pending amounts per entry key, summed by buffered updates and added to the entries by
		/// ApplyTimeBuffers.
		/// </summary>
		private Dictionary<string, float> TimeBuffer = new Dictionary<string, float>();
		private float BurstBuffer = 0;
		private readonly float BurstLimitSeconds = 5f;

		public Settings()
		{
			// CreateDirectory does nothing when the folder exists; creating it here lets later
			// file writes succeed on a first run.
			Directory.CreateDirectory(AppDataPath);
			DebugLogger.Log("[STATS] Initialized.");
		}

		public void ResetData(string character)
		{
			// Replaces the in-memory stats with an empty set without saving; the file changes only
			// at a later SaveFile with HasChanges set.
			this.StatsInformation = new CharacterStats(character);
		}

		#region Public Methods General

		/// <summary>
		/// Tries the current culture first, then four fixed layouts with the invariant culture;
		/// assumeLocal only affects the fixed layouts, deciding whether a time without a zone is
		/// read as local or UTC. Input matching none of them yields the current time, so an
		/// unreadable version 1 timestamp becomes the load time.
		/// </summary>
		public DateTime ParseALotOfDateTimeFormats(string rawdate, bool assumeLocal = true)
		{
			DateTime outDate;

			if (DateTime.TryParse(rawdate, out outDate))
				return outDate;

			string[] formats = { "dd.MM.yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "MM/dd/yyyy hh:mm:ss tt" };

			if (DateTime.TryParseExact(rawdate, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | (assumeLocal ? DateTimeStyles.AssumeLocal : DateTimeStyles.AssumeUniversal), out outDate))
				return outDate;

			return DateTime.Now;
		}

		/// <summary>
		/// Layout: Int32 version, character name, Int32 entry count, then per entry a name, first
		/// and last timestamps and a Single amount, with strings carrying BinaryWriter's length
		/// prefix. Version 2 stores the timestamps as UInt64 values through StatsLogger's helpers,
		/// version 1 as text.
		/// </summary>
		public void LoadFile(string character)
		{
			// Random suffix for renamed files, because File.Move throws when the target name
			// already exists, so repeated set-asides get distinct names.
			string rand = StatsLogger.RandomString(5);
			string statsFile = Path.Combine(AppDataPath, character + "." + FileExt);
			string statsFileErrored = Path.Combine(AppDataPath, character + "." + FileExt + ".fkt-" + rand);
			// Starting from empty stats is what remains when the file is missing, has an unknown
			// version or fails to read.
			StatsInformation = new CharacterStats(character);

			if (File.Exists(statsFile))
			{
				FileStream fileStream = null;
				try
				{
					fileStream = new FileStream(statsFile, FileMode.Open);
					BinaryReader reader = new BinaryReader(fileStream);

					var readDataVersion = reader.ReadInt32();

					// Produces a name such as <character>.dat.v1-<suffix>; used only when a
					// converted or unknown file is moved aside.
					var statsFileBackup = Path.Combine(AppDataPath, string.Format("{0}.{1}.v{2}-{3}", character, FileExt, readDataVersion, rand));

					if (readDataVersion == CurrentDataVersion)
					{
						StatsInformation.Version = readDataVersion;
						StatsInformation.CharacterName = reader.ReadString();

						int count = reader.ReadInt32();

						for (int i = 0; i < count; i++)
						{
							StatsInformation.Entries.Add(
									new StatsEntry()
									{
										Name = reader.ReadString(),
										FirstLogged = StatsLogger.UnixTimeStampToDateTime(reader.ReadUInt64()),
										LastLogged = StatsLogger.UnixTimeStampToDateTime(reader.ReadUInt64()),
										Amount = reader.ReadSingle()
									}
									);

							// The timestamps are converted back only to log them in both forms.
							var unixFirst = StatsLogger.DateTimeToUnixTimeStamp(StatsInformation.Entries[i].FirstLogged);
							var unixLast = StatsLogger.DateTimeToUnixTimeStamp(StatsInformation.Entries[i].LastLogged);

							DebugLogger.Log($"{StatsInformation.Entries[i].Name} ({StatsInformation.Entries[i].Amount})");
							DebugLogger.Log($"FIRST: {StatsInformation.Entries[i].FirstLogged} | {unixFirst} | UTC: {StatsLogger.UnixTimeStampToDateTime(unixFirst, false)} | Local: {StatsLogger.UnixTimeStampToDateTime(unixFirst)}");
							DebugLogger.Log($"LAST: {StatsInformation.Entries[i].LastLogged} | {unixLast} | UTC: {StatsLogger.UnixTimeStampToDateTime(unixLast, false)} | Local: {StatsLogger.UnixTimeStampToDateTime(unixLast)}");
						}
						fileStream.Close();
					}
					//version 1
					else if (readDataVersion == 1)
					{
						DebugLogger.LogWarning($"[STATS] Converting version '{readDataVersion}' to '{CurrentDataVersion}'");
						StatsInformation.Version = CurrentDataVersion;
						StatsInformation.CharacterName = reader.ReadString();

						int count = reader.ReadInt32();

						for (int i = 0; i < count; i++)
						{
							StatsInformation.Entries.Add(
									new StatsEntry()
									{
										Name = reader.ReadString(),
										FirstLogged = ParseALotOfDateTimeFormats(reader.ReadString()),
										LastLogged = ParseALotOfDateTimeFormats(reader.ReadString()),
										Amount = reader.ReadSingle()
									}
									);

							var unixFirst = StatsLogger.DateTimeToUnixTimeStamp(StatsInformation.Entries[i].FirstLogged);
							var unixLast = StatsLogger.DateTimeToUnixTimeStamp(StatsInformation.Entries[i].LastLogged);

							DebugLogger.Log($"{StatsInformation.Entries[i].Name} ({StatsInformation.Entries[i].Amount})");
							DebugLogger.Log($"FIRST: {StatsInformation.Entries[i].FirstLogged} | {unixFirst} | UTC: {StatsLogger.UnixTimeStampToDateTime(unixFirst, false)} | Local: {StatsLogger.UnixTimeStampToDateTime(unixFirst)}");
							DebugLogger.Log($"LAST: {StatsInformation.Entries[i].LastLogged} | {unixLast} | UTC: {StatsLogger.UnixTimeStampToDateTime(unixLast, false)} | Local: {StatsLogger.UnixTimeStampToDateTime(unixLast)}");
						}
						// Closing first releases the handle so the file can be moved.
						fileStream.Close();
						// The old file is kept under the version-tagged name, and HasChanges is
						// forced so SaveFile writes the converted data in the current layout under
						// the original name.
						File.Move(statsFile, statsFileBackup);

						HasChanges = true;
						SaveFile(character);
					}
					else
					{
						//unknown version
						DebugLogger.LogError($"[STATS] Wrong version '{readDataVersion}'");
						// Unknown versions are moved aside unread and the character starts with
						// empty stats; nothing is saved here.
						fileStream.Close();
						File.Move(statsFile, statsFileBackup);
					}
				}
				catch (Exception ex)
				{
					// Any read error, such as a truncated file or an entry name the StatsEntry
					// Name setter cannot parse, discards what was read; the file is moved aside as
					// .fkt-<suffix> only if the stream had been opened.
					DebugLogger.LogError("[STATS] Error loading: " + ex.Message);
					StatsInformation = new CharacterStats(character);
					//Backup invalid file
					if (File.Exists(statsFile) && fileStream != null)
					{
						fileStream.Close();
						File.Move(statsFile, statsFileErrored);
					}
				}
			}
		}

		/// <summary>
		/// Flushes buffered amounts first, so they count as changes, then writes only when
		/// HasChanges is set. Before overwriting, the existing file is copied to the next backup:
		/// successive saves write bkp1, bkp2, bkp3, then bkp1 again.
		/// </summary>
		public void SaveFile(string character)
		{
			LastSave = DateTime.Now;
			ApplyTimeBuffers();

			if (!HasChanges)
				return;

			// Cleared before writing, so a failed write is not repeated until another update sets
			// it again.
			HasChanges = false;
			string statsFile = Path.Combine(AppDataPath, character+"."+FileExt);
			string statsFileBackup = Path.Combine(AppDataPath, string.Format("{0}.{1}.bkp{2}", character, FileExt, BackupsPointer));

			if (File.Exists(statsFile))
			{
				File.Copy(statsFile, statsFileBackup, overwrite: true);

				BackupsPointer++;
				if (BackupsPointer > BackupsMax)
					BackupsPointer = 1;
			}

			try
			{
				// FileMode.Create truncates the file. The field order here must match what
				// LoadFile reads for the current version. The stream is closed on failure too.
				using FileStream fileStream = new FileStream(statsFile, FileMode.Create);
				BinaryWriter writer = new BinaryWriter(fileStream);

				writer.Write(StatsInformation.Version);
				writer.Write(StatsInformation.CharacterName);
				writer.Write(StatsInformation.Entries.Count);

				foreach (var statEntry in StatsInformation.Entries)
				{
					writer.Write(statEntry.Name);
					writer.Write(StatsLogger.DateTimeToUnixTimeStamp(statEntry.FirstLogged));
					writer.Write(StatsLogger.DateTimeToUnixTimeStamp(statEntry.LastLogged));
					writer.Write(statEntry.Amount);
				}

				writer.Flush();
				writer.Close();
				fileStream.Close();
			}
			catch (Exception ex)
			{
				DebugLogger.LogError("[STATS] Error saving: " + ex.Message);
			}
		}

		/// <summary>
		/// Saves only when something changed and the last save is more than 15 minutes old; a save
		/// at minute 0 allows the next autosave only after minute 15.
		/// </summary>
		public void AutoSave(string character)
		{
			if (HasChanges)
            {
				if (LastSave.CompareTo(DateTime.Now.AddMinutes(-AutoSaveIntervalMinutes)) < 0)
				{
					SaveFile(character);
				}
            }
		}

		/// <summary>
		/// The three announce flags are reset to their defaults before reading, while the interval,
		/// HideDeathStats and the log level keep their current values when absent from the file.
		/// Each line is split at its first '=', keys must match exactly in lowercase with no
		/// spaces, and values that fail to parse are skipped.
		/// </summary>
		public void LoadSettings()
		{
			DebugLogger.Log("[STATS] Loading Settings...");

			AnnounceChat = false;
			AnnounceConsole = true;
			AnnounceEffect = true;

			if (File.Exists(FilenameSettings))
			{
				var lines = File.ReadAllLines(FilenameSettings);
				foreach (var line in lines)
				{
					string[] splitted = line.Split(new[] { '=' }, 2);

					if (splitted.Length == 2)
					{
						if (splitted[0] == "announcechat")
						{
							if (bool.TryParse(splitted[1], out var valBool))
							{
								AnnounceChat = valBool;
								DebugLogger.Log("[STATS] Setting: " + splitted[0] + "=" + splitted[1]);
							}
						}
						else if (splitted[0] == "announceconsole")
						{
							if (bool.TryParse(splitted[1], out var valBool))
							{
								AnnounceConsole = valBool;
								DebugLogger.Log("[STATS] Setting: " + splitted[0] + "=" + splitted[1]);
							}
						}
						else if (splitted[0] == "announceeffect")
						{
							if (bool.TryParse(splitted[1], out var valBool))
							{
								AnnounceEffect = valBool;
								DebugLogger.Log("[STATS] Setting: " + splitted[0] + "=" + splitted[1]);
							}
						}
						else if (splitted[0] == "announceinterval")
						{
							if (int.TryParse(splitted[1], out var valInt))
							{
								AnnounceIntervalMinutes = valInt;
								DebugLogger.Log("[STATS] Setting: " + splitted[0] + "=" + splitted[1]);
							}
						}
						else if (splitted[0] == "hidedeathstats")
						{
							if (bool.TryParse(splitted[1], out var valBool))
							{
								HideDeathStats = valBool;
								DebugLogger.Log("[STATS] Setting: " + splitted[0] + "=" + splitted[1]);
							}
						}
						else if (splitted[0] == "loglevel")
						{
							// A valid loglevel line also sets HiddenLogLevelFound, so SaveSettings
							// writes the level back only when the file already had one.
							if (Enum.TryParse(splitted[1], out DebugLogger.LogTypes valEnum))
							{
								HiddenLogLevelFound = true;
								DebugLogger.MinLogLevel = valEnum;
								DebugLogger.Log("[STATS] Setting: " + splitted[0] + "=" + splitted[1]);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Overwrites the whole file in the format LoadSettings reads; bools are written as
		/// lowercase true or false, which bool.TryParse accepts.
		/// </summary>
		public void SaveSettings()
		{
			DebugLogger.Log("[STATS] Saving Settings...");

			var lines = new List<string>();
			lines.Add("announcechat=" + (AnnounceChat ? "true" : "false"));
			lines.Add("announceconsole=" + (AnnounceConsole ? "true" : "false"));
			lines.Add("announceeffect=" + (AnnounceEffect ? "true" : "false"));
			lines.Add("announceinterval=" + AnnounceIntervalMinutes);
			lines.Add("hidedeathstats=" + (HideDeathStats ? "true" : "false"));
			if (HiddenLogLevelFound)
				lines.Add($"loglevel={DebugLogger.MinLogLevel}");

			File.WriteAllLines(FilenameSettings, lines);
		}

		#endregion Public Methods General
		#region Public Methods Updating

		/// <summary>
		/// Adds up frame time; once it passes BurstLimitSeconds (5), the buffered amounts are
		/// applied, and ApplyTimeBuffers resets the counter to 0.
		/// </summary>
		public void BurstUpdate(float dt)
		{
			BurstBuffer += dt;
			if (BurstBuffer > BurstLimitSeconds)
			{
				ApplyTimeBuffers();
			}
		}

		private void ApplyTimeBuffers()
		{
			BurstBuffer = 0;
			// Keys are copied to an array because removing from a Dictionary while enumerating its
			// keys throws. Each flushed amount goes through Update, so it sets HasChanges and may
			// announce.
			foreach (string key in TimeBuffer.Keys.ToArray())
			{
				Update(key, TimeBuffer[key]);
				TimeBuffer.Remove(key);
			}
		}

		/// <summary>
		/// doSave buffers the amount until the time buffer is flushed, after 5 s or on save.
		/// </summary>
		public void UpdateTotal(LogActions action, float value, bool doSave = false)
		{
			InternalUpdate(LogTypes.Total, "", action, value, doSave);
		}

		/// <summary>
		/// Chosen when the target's static type is Character. With a target, value is added to five
		/// entries: target with level and weapon, target with level, target with weapon, target
		/// alone and weapon alone. Without one, only the last three are updated, with the target
		/// named Unknown.
		/// </summary>
		public void UpdateCombinedSingle(LogActions action, Character target, ItemDrop.ItemData weapon, float value = 1, bool useTimeBuffer = false)
		{
			var targetName = (target != null) ? target.m_name : StringDetailsMisc.Unknown.ToString();
			var weaponName = (weapon != null) ? weapon.m_shared.m_name : StringDetailsMisc.Unknown.ToString();

			string name;
			if (target != null)
			{
				//combined (target + weapon)
				name = $"target:{targetName},level:{target.GetLevel()},weapon:{weaponName}";
				InternalUpdateSingle(action, name, value, useTimeBuffer);

				name = $"target:{targetName},level:{target.GetLevel()}";
				InternalUpdateSingle(action, name, value, useTimeBuffer);
			}

			//splitted (target or weapon)
			name = "target:" + targetName + ",weapon:" + weaponName;
			InternalUpdateSingle(action, name, value, useTimeBuffer);

			name = "target:" + targetName;
			InternalUpdateSingle(action, name, value, useTimeBuffer);

			name = "weapon:" + weaponName;
			InternalUpdateSingle(action, name, value, useTimeBuffer);
		}

		/// <summary>
		/// Names the target by its exact runtime type, so subclasses fall through to Unknown, and
		/// strips the "(Clone)" suffix Unity gives instantiated objects. With a target it updates
		/// target with weapon, target alone and weapon alone; with null, only the weapon entry.
		/// </summary>
		public void UpdateCombinedSingle(LogActions action, object target, ItemDrop.ItemData weapon, float value = 1, bool useTimeBuffer = false)
		{
			string name;

			string targetName;
			if (target == null)
			{
				//unknown
				targetName = StringDetailsMisc.Unknown.ToString();
			}
			else if (target.GetType() == typeof(TreeBase))
			{
				//trees (logs get their own actions, specific to logs)
				targetName = ((TreeBase)target).name.Replace("(Clone)", "").Trim();
			}
			else if (target.GetType() == typeof(TreeLog))
			{
				//tree logs
				targetName = ((TreeLog)target).name.Replace("(Clone)", "").Trim();
			}
			else if (target.GetType() == typeof(WearNTear))
			{
				//structures, should display the correct name for the structure corresponding to the *_frac.prefab object
				Piece piece = (Piece)typeof(WearNTear).GetField("m_piece", Flags).GetValue(target);

				if (piece == null)
				{
					targetName = ((WearNTear)target).name.Replace("(Clone)", "").Trim();
				}
				else
				{
					targetName = piece.m_name;
				}
			}
			else if (target.GetType() == typeof(Destructible))
			{
				//structures, drops
				targetName = ((Destructible)target).name.Replace("(Clone)", "").Trim();
			}
			else if (target.GetType() == typeof(MineRock5))
			{
				//ore, rocks
				targetName = ((MineRock5)target).m_name;
			}
			else if (target != null && target.GetType() == typeof(ItemDrop.ItemData))
			{
				//Items
				targetName = ((ItemDrop.ItemData)target).m_shared.m_name;
			}
			else
			{
				//unknown
				targetName = StringDetailsMisc.Unknown.ToString();
			}

			var weaponName = (weapon != null && weapon.m_shared != null) ? weapon.m_shared.m_name : StringDetailsMisc.Unknown.ToString();

			if (target != null)
            {
				//combined (target + weapon)
				name = "target:" + targetName + ",weapon:" + weaponName;
				InternalUpdateSingle(action, name, value, useTimeBuffer);

				//splitted (target)
				name = "target:" + targetName;
				InternalUpdateSingle(action, name, value, useTimeBuffer);
			}

			name = "weapon:" + weaponName;
			InternalUpdateSingle(action, name, value, useTimeBuffer);
		}

		/// <summary>
		/// doSave buffers the amount until the time buffer is flushed, after 5 s or on save.
		/// </summary>
		public void UpdateSingle(LogActions action, string key, float value, bool doSave = false, bool set = false)
		{
			// Example: key Swimming with action Time is stored under single|target:Swimming|time.
			var name = "target:" + key;
			InternalUpdateSingle(action, name, value, doSave, set);
		}

		private void InternalUpdateSingle(LogActions action, string target, float value, bool useTimeBuffer = false, bool set = false)
		{
			InternalUpdate(LogTypes.Single, target, action, value, useTimeBuffer, set);
		}

		private void InternalUpdate(LogTypes type, string target, LogActions action, float value, bool useTimeBuffer = false, bool set = false)
		{
			// Builds the stored entry name; for example Total with Jumps gives total||jumps, and
			// Single with target:Troll and Kills gives single|target:Troll|kills. StatsEntry.Name
			// parses this back.
			string key = type.ToString().ToLower() + "|" + target + "|" + action.ToString().ToLower();

			// On this path the value is added whatever set is, and it reaches the entry at the
			// next flush.
			if (useTimeBuffer)
			{
				if (!TimeBuffer.ContainsKey(key))
					TimeBuffer.Add(key, 0);

				TimeBuffer[key] += value;

				return;
			}
			else
			{
				// When setting, any pending buffered amount for the key is dropped, so a later
				// flush does not add it on top of the set value.
				if (set && TimeBuffer.ContainsKey(key))
					TimeBuffer.Remove(key);

				Update(key, value, set);
			}
		}

		/// <summary>
		/// Applies one amount to the entry with this exact name, creating it when absent. A new
		/// entry takes value as its amount in both add and set mode and passes oldAmount 0 to the
		/// announcement check.
		/// </summary>
		private void Update(string name, float value, bool set = false)
		{
			if (this.StatsInformation == null)
			{
				DebugLogger.LogWarning("[STATS] NO CHARACTER LOADED");
				return;
			}

			HasChanges = true;
			float oldAmount = 0;

			var entry = this.StatsInformation.Entries.Find(x => x.Name == name);
			if (entry == null)
			{
				entry = new StatsEntry()
				{
					Name = name,
					Amount = value,
					FirstLogged = DateTime.Now,
					LastLogged = DateTime.Now
				};
				this.StatsInformation.Entries.Add(entry);
			}
			else
			{
				oldAmount = entry.Amount;

				if (set)
                {
					entry.Amount = value;
				}
				else
				{
					entry.Amount += value;
				}
				

				entry.LastLogged = DateTime.Now;
			}

			CheckAnnounce(entry, oldAmount);
			if (DebugMessagesInUnityConsole)
				DebugLogger.Log($"[STATS] {entry.Name}: {entry.Amount}");
		}
		#endregion Public Methods Updating

		#region Public Methods UI

		/// <summary>
		/// Returns the live entry list, not a copy, so a caller's changes affect the stored stats;
		/// with nothing loaded it returns a new empty list.
		/// </summary>
		public List<StatsEntry> GetStatsList()
		{
			if (StatsInformation == null)
			{
				DebugLogger.LogWarning("[STATS] StatsInformation not loaded!");
				return new List<StatsEntry>();
            }

			return StatsInformation.Entries;
		}

		/// <summary>
		/// Up to 100, a milestone is one of the fixed numbers below that the amount reaches from
		/// under it. Above 100, the step is the smallest power of ten, at least 1000, that is not
		/// below oldAmount; from 250 or 950 it is 1000. Going from 950 to 1010 fires because the
		/// remainder drops from 950 to 10, and so does any gain of a full step.
		/// </summary>
		void CheckAnnounce(StatsEntry stat, float oldAmount)
		{
			//announce cooldown
			if (LastAnnounce.CompareTo(DateTime.Now.AddMinutes(-AnnounceIntervalMinutes)) > 0)
				return;

			int[] milestoneNumbers = { 1, 5, 10, 25, 50, 75, 100 };
			bool matchingMilestone = false;

			int div = 100;
			if (oldAmount > div)
			{
				while (oldAmount > div / 10)
				{
					div = div * 10;
				}
				div = div / 10;

				//huge milestones
				if (stat.Amount - oldAmount >= div)
				{
					matchingMilestone = true;
				}
				//actual milestone
				else if (oldAmount % div > stat.Amount % div)
				{
					matchingMilestone = true;
				}
			}
			else
			{
				foreach (int milestone in milestoneNumbers)
				{
					if (oldAmount < milestone && stat.Amount >= milestone)
					{
						matchingMilestone = true;
						break;
					}
				}
			}

			// Nothing is announced while Chat.instance is null, not even to the console.
			if (matchingMilestone && Chat.instance != null)
			{
				bool valid = true;
				// Suppresses entries with the Deaths action and those whose target detail equals
				// LastDeath, compared case-insensitively.
				if (HideDeathStats)
				{
					var foundAction = stat.GetLogAction();
					if (foundAction == LogActions.Deaths)
						valid = false;

					if (valid && (stat.GetDetail(LogDetails.Target) != null) && (stat.GetDetail(LogDetails.Target).ToLower() == StringDetailsTime.LastDeath.ToString().ToLower()))
						valid = false;
				}

				if (valid)
				{
					// The cooldown restarts only when an announcement actually goes out.
					LastAnnounce = DateTime.Now;
					string announceMessage = "<color=purple>[STATS]</color> " + stat.GetPrettyName() + ": " + stat.GetFormattedAmount();

					if (AnnounceEffect && Player.m_localPlayer != null)
					{
						//player
						Transform t = (Transform)typeof(Player).GetField("m_head", Flags).GetValue(Player.m_localPlayer);
						Player.m_localPlayer.m_skillLevelupEffects.Create(t.position, t.rotation, t, 0.2f);

						//queue
						MessageHud.instance.QueueUnlockMsg(UserInterface.StatsLoggerIcon, "Character Stats", stat.GetPrettyName() + ": " + stat.GetFormattedAmount());
					}
					if (AnnounceChat && Chat.instance != null)
						typeof(Chat).GetMethod("AddString", Flags, null, new Type[] { typeof(String) }, null).Invoke(Chat.instance, new object[] { announceMessage });
					if (AnnounceConsole && Console.instance != null)
						typeof(Console).GetMethod("AddString", Flags, null, new Type[] { typeof(String) }, null).Invoke(Console.instance, new object[] { announceMessage });
				}
			}
		}
		#endregion Public Methods UI
	}
}
