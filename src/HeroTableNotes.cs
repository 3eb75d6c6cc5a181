/*
 * Keeps hero notes in memory per table name, together with the hand texts behind each note
 * definition and the time each table last received a note. AddNewTableNote merges or appends a
 * note, records the noted player as a hero and stores the hand. GetTableNotes and
 * GetHeroTableNotes read those notes back. GetPlayerNoteHistoryHands answers hero requests from
 * memory and other players from the database. A background thread started by the constructor drops
 * tables idle for over 20 minutes, sharing lockObj with the note writers.
 */
using RennoRio.Business;
using RennoRio.Business.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace NoteCaddy.Business
{
	public class HeroTableNotes
	{
				object lockObj = new object();
		DispatcherTimer tmrCleaner;
		CaddyModel model = null;
		public Dictionary<string, List<NoteDetails>> TableNotes { get; set; }
		public Dictionary<string, DateTime> TableLastNotes { get; set; }
		/// <summary>
		/// Keyed by table name, then by note definition ID, holding hand texts in the order they
		/// were added.
		/// </summary>
		public Dictionary<string, Dictionary<Guid, List<string>>> HeroHands { get; set; }
		public List<int> KnownHeroIDs { get; set; }
		public HeroTableNotes(CaddyModel model)
		{
			TableNotes = new Dictionary<string, List<NoteDetails>>();
			TableLastNotes = new Dictionary<string, DateTime>();
			HeroHands = new Dictionary<string, Dictionary<Guid, List<string>>>();
			KnownHeroIDs = new List<int>();
			this.model = model;

			Thread t = new Thread(Cleanup);
			t.Start();
		}

		/// <summary>
		/// Sleeps in one-second steps so that closing, or a null model, ends the thread within
		/// about a second. About every 30 seconds it prunes stale tables, and any exception is
		/// swallowed so the loop keeps running.
		/// </summary>
		void Cleanup()
		{
			while (!GlobalController.IsApplicationClosing)
			{
				for (int i = 0; i < 30; i++)
				{
					System.Threading.Thread.Sleep(1000);
					if (GlobalController.IsApplicationClosing || model == null)
					{
						return;
					}
				}
				try
				{
					lock (lockObj)
					{
						// Names are gathered first because removing keys while enumerating
						// TableLastNotes.Keys would throw.
						List<string> removes = new List<string>();
						foreach (string table in TableLastNotes.Keys)
						{
							TimeSpan ts = DateTime.Now - TableLastNotes[table];
							if (ts.TotalMinutes > 20)
								removes.Add(table);
						}
						foreach (string remove in removes)
						{
							Logger.WriteLog("Clearing HERO notes from table: " + remove + " due to inactivity", false);
							TableNotes.Remove(remove);
							TableLastNotes.Remove(remove);
							HeroHands.Remove(remove);
						}
					}
				}
				catch { }

			}
		}

		public List<NoteDetails> GetHeroTableNotes(string databaseName, string tableName)
		{
			try
			{
				List<NoteDetails> tableNotes = new List<NoteDetails>();
				Logger.WriteLog("Getting hero notes for table: " + tableName + ".  Total tables: " + TableNotes.Count, false);
				tableNotes = this.GetTableNotes(tableName);
				Logger.WriteLog("Found: " + tableNotes.Count + "notes step 1", false);


				// The join drops notes whose Prefix is not a key in OrderedPrefixes, and sorts the
				// rest by that prefix's value.
				List<NoteDetails> retVal = (from n in tableNotes
											join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
											where n.IsFitToBeShown()
											orderby g.Value
											select n).ToList<NoteDetails>();

				// Composite notes are built for the first known hero ID only, looked up in the
				// first configured database.
				if (KnownHeroIDs != null && KnownHeroIDs.Count > 0)
				{
					Player p = GlobalController.PlayerLibrary.GetPlayer(KnownHeroIDs[0], model.Databases[0]);
					string noteLog = "";
					NoteCache.SetCompositeNotes(p, retVal, model, out noteLog, "", null);
				}

				Logger.WriteLog("returning: " + retVal.Count + "notes", false);
				return retVal;
			}
			catch (Exception ex)
			{
				Logger.WriteError("Exception pulling hero notes: " + ex.Message + "\r\n" + ex.StackTrace);
				Logger.WriteLog("Exception pulling hero notes: " + ex.Message + "\r\n" + ex.StackTrace, false);
				return new List<NoteDetails>();
			}
		}

		public List<string> GetPlayerNoteHistoryHands(string databaseName, int playerID, Guid definitionID, string tableName)
		{
			try
			{
				List<string> hands = new List<string>();
				// Hero hands come from memory; a table missing from HeroHands throws, and the
				// catch returns an empty list.
				if (KnownHeroIDs.Contains(playerID))
				{
					if (HeroHands[tableName].ContainsKey(definitionID))
						return HeroHands[tableName][definitionID];
					else
						return hands;
				}

				// Database names match case-insensitively; no match makes First throw, which
				// yields an empty list.
				AbstractPostgre db = GlobalController.Databases.First(d => d.Name.ToLower() == databaseName.ToLower());

				System.Data.DataTable dt = db.GetPlayerNoteHistory(playerID);
				List<long> gamenumbers = new List<long>();
				if (dt == null)
					return hands;

				// Note IDs are compared as strings; gamenumbers keeps one hand per game, in row
				// order.
				foreach (System.Data.DataRow row in dt.Rows)
				{
					if (row["note_id"].ToString() == definitionID.ToString() && !gamenumbers.Contains((long)row["gamenumber"]))
					{
						gamenumbers.Add((long)row["gamenumber"]);
						hands.Add(row["handhistory"].ToString());
					}
				}
				return hands;
			}
			catch (Exception ex)
			{
				Logger.WriteError("Exception pulling hero note history hands: " + ex.Message + "\r\n" + ex.StackTrace);
				return new List<string>();
			}
		}

		public void AddNewTableNote(string tableName, NoteDetails nd, TablePlayer tp)
		{
			lock (lockObj)
			{
				nd.ShowPrefix = true;  // ONLY FOR HERO NOTES!
				if (!TableNotes.ContainsKey(tableName))
				{
					TableNotes.Add(tableName, new List<NoteDetails>());
					TableLastNotes.Add(tableName, DateTime.Now);
				}

				NoteDetails combined = null;
				int position = 0;

				// position ends at the index of the first equal note, whose combined form replaces
				// it; otherwise the note is appended.
				foreach (NoteDetails note in TableNotes[tableName])
				{
					if (nd.Equals(note))
					{
						combined = note.Combine(nd);
						break;
					}
					position++;
				}
				if (combined != null)
				{
					TableNotes[tableName][position] = combined;
				}
				else
					TableNotes[tableName].Add(nd);

				Logger.WriteLog("Hero notes for table: " + tableName, false);
				foreach (NoteDetails note in TableNotes[tableName])
				{
					Logger.WriteLog(note.ToString(), false);
				}
				// Refreshing the timestamp keeps Cleanup from clearing a table that is still
				// active.
				TableLastNotes[tableName] = DateTime.Now;

				if (!KnownHeroIDs.Contains(tp.Player.Id))
					KnownHeroIDs.Add(tp.Player.Id);

				if (!HeroHands.ContainsKey(tableName))
				{
					HeroHands.Add(tableName, new Dictionary<Guid, List<string>>());
				}
				if (!HeroHands[tableName].ContainsKey(nd.Definition.ID))
				{
					HeroHands[tableName].Add(nd.Definition.ID, new List<string>());
				}
				// Hand texts are appended without a duplicate check.
				HeroHands[tableName][nd.Definition.ID].Add(tp.CurrentHand.Hand.Text);
			}
		}
		public List<NoteDetails> GetTableNotes(string tableName)
		{
			lock (lockObj)
			{
				if (TableNotes.ContainsKey(tableName))
					return TableNotes[tableName].ToList();
				else
				{
					// Falls back to the text before the first "(", trimmed, so "Table A (2)" finds
					// notes stored under "Table A". Copies are returned so callers can enumerate
					// them outside the lock.
					if (tableName.Contains("("))
					{
						string shortname = tableName.Substring(0, tableName.IndexOf("(")).Trim();
						if (TableNotes.ContainsKey(shortname))
							return TableNotes[shortname].ToList();
						else
							return new List<NoteDetails>();
					}
					else
						return new List<NoteDetails>();
				}
			}
		}

		/// <summary>
		/// Registers a hero ID without any note; an ID already present is ignored.
		/// </summary>
		public void AnnounceHero(int id)
		{
			if (KnownHeroIDs != null && !KnownHeroIDs.Contains(id))
				KnownHeroIDs.Add(id);
		}

	}

}
