/*
 * Holds the in-memory model that Settings loads, updates and saves: a CharacterStats with its
 * name, format version and entry list, made of StatsEntry records. Setting an entry's Name parses
 * the stored key into a log type, action and detail map. The getters, GetPrettyName and the death
 * filter in CheckAnnounce read that map.
 */
using System;
using System.Collections.Generic;

namespace ValheimStatsLogger
{
	public partial class Settings
	{
		public class CharacterStats
		{
			public string CharacterName;
			/// <summary>
			/// New stats default to the current format, which is the layout LoadFile reads first.
			/// </summary>
			public int Version = CurrentDataVersion;
			public List<StatsEntry> Entries = new List<StatsEntry>();

			public CharacterStats(string character)
			{
				this.CharacterName = character;
			}
		}

		public class StatsEntry
		{
			private string _name;
			private LogActions _action;
			private LogTypes _type;
			private Dictionary<LogDetails, String> _details;

			public LogActions GetLogAction()
			{
				return this._action;
			}

			public LogTypes GetLogType()
			{
				return this._type;
			}

			public Dictionary<LogDetails, string> GetDetails()
			{
				return this._details;
			}

			public bool IsDetail(LogDetails detail, string value)
			{
				return (this._details.ContainsKey(detail) && this._details[detail] == value);
			}

			public string GetDetail(LogDetails detail)
			{
				return (this._details.ContainsKey(detail)) ? _details[detail] : null;
			}

			public bool HasOnlyDetail(LogDetails detail)
			{
				// True only for exactly one detail that is the given one: target:Troll alone
				// matches Target, target:Troll,weapon:Club does not.
				return this._details.Count == 1 && this._details.ContainsKey(detail);
			}

			public bool HasDetail(LogDetails detail)
			{
				return (this._details.ContainsKey(detail));
			}

			public string GetPrettyName()
			{
				// Example: target:Troll,level:2,weapon:Club with Kills gives "Troll (Level 2) with
				// Club Kills", weapon:Club alone gives "Club Kills", and total||jumps gives "Total
				// Jumps".
				string name = "";

				if (this._type == LogTypes.Total)
					name += "Total ";

				if (this._details.ContainsKey(LogDetails.Weapon) && !this._details.ContainsKey(LogDetails.Target))
				{
					name += this._details[LogDetails.Weapon] + " ";
				}

				if (this._details.ContainsKey(LogDetails.Target))
				{
					name += this._details[LogDetails.Target] + " ";

					if (this._details.ContainsKey(LogDetails.Level))
					{
						name += "(Level " + this._details[LogDetails.Level] + ") ";
					}

					if (this._details.ContainsKey(LogDetails.Weapon))
					{
						name += "with " + this._details[LogDetails.Weapon] + " ";
					}
				}

				name += this._action.ToString();

				return name;
			}

			#region Amount
			public string GetFormattedAmount()
			{
				string ret = "";

				// Duration-like actions are shown as hh:mm:ss from a value in seconds, in whole
				// hours, minutes and seconds (cut, not rounded). Example: 3725.9 gives "01:02:05".
				if (this._action.HasFlag(LogActions.Time) || this._action.HasFlag(LogActions.Biome) || this._action.HasFlag(LogActions.StatusEffect))
				{
					int seconds = (int)(Amount % 60);
					int minutes = (int)(Amount / 60) % 60;
					int hours = (int)(Amount / 3600);

					ret = string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
				}
				else
				{
					ret = Math.Round(Amount, 1).ToString();
				}

				return ret;
			}
			#endregion Amount

			#region Public properties
			public string Name
			{
				get
				{
					return _name;
				}
				// Parses type|details|action with case-insensitive enum names; fewer than three
				// parts, an unknown type or action, or a repeated detail throws, and in LoadFile
				// that sets the file aside. Details that do not split into exactly two parts at
				// ':' or have an unknown name are left out.
				set
				{
					var splitted = value.Split('|');

					this._type = (LogTypes)Enum.Parse(typeof(LogTypes), splitted[0], true);
					this._action = (LogActions)Enum.Parse(typeof(LogActions), splitted[2], true);

					this._details = new Dictionary<LogDetails, string>();
					foreach (var detail in splitted[1].Split(','))
					{
						var subDetail = detail.Split(':');
						if (subDetail.Length == 2 && Enum.TryParse(subDetail[0], true, out LogDetails parsed))
						{
							this._details.Add(parsed, subDetail[1]);
						}
					}

					_name = value;
				}
			}

			public DateTime FirstLogged { get; set; }

			public DateTime LastLogged { get; set; }

			public float Amount { get; set; }
			#endregion Public properties
		}
	}
}
