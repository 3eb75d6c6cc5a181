/*
 * Keeps per-request player notes and per-player badge lists in memory, filled by a worker thread
 * that the constructor starts. GetPlayerNotes answers from cachedPlayersEx under lockObj. It loads
 * synchronously when no table name is given; otherwise it queues the request key and returns an
 * empty list until the worker has loaded it, and every hit also queues a reload. LoadLoop drains
 * one note key and one badge key per 50 ms pass, and ExecuteBadgeRequest turns badge-bearing notes
 * and matching color definitions into badges stored in CachedBadges. SetCompositeNotes separately
 * resolves composite expressions against a player's notes and HEM stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RennoRio.Business;
using RennoRio.Business.Database;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;

namespace NoteCaddy.Business
{
    public partial class NoteCache
    {
        public event EventHandler<PlayerNotesLoadedEventArgs> playerNotesLoaded;
        /// <summary>
        /// Read by LoadLoop at the top of each pass; setting it to false stops the worker once its
        /// current pass, including any load in progress, has finished.
        /// </summary>
        public bool IsRunning { get; set; }
        /// <summary>
        /// Guards requestedPlayersEx and the cachedPlayersEx reference, which caller threads and
        /// the worker thread both touch; GetPlayerNotes holds it for its whole lookup, including a
        /// synchronous load.
        /// </summary>
        private object lockObj = new object();
 

        /// <summary>
        /// Every collection is created before the worker starts, because LoadLoop reads the queues
        /// and the note cache from its first pass.
        /// </summary>
        public NoteCache(CaddyModel model)
        {
            this.model = model;
            requestedPlayers = new Queue<int>();
            requestedPlayersEx = new Queue<string>();
            announcedPlayers = new List<int>();
            RequestedBadges = new ConcurrentQueue<string>();
            cachedPlayers = new List<Player>();
            cachedPlayersEx = new Dictionary<string, List<NoteDetails>>();
            CachedBadges = new Dictionary<string, List<Badge>>();
            // Must be true before the thread starts, or LoadLoop would see it false and exit at
            // once.
            IsRunning = true;
            // Starts the worker that services queued note and badge requests for the life of this
            // instance.
            Thread thread = new Thread(LoadLoop);
            thread.Start();
        }

        /// <summary>
        /// Returns the sorted, filtered notes for one player and game context. The cache key is the
        /// request's short string, and only the fields set below go into the request, so table
        /// name, stack size and upper limit never split cache entries. A miss with an empty
        /// tableName or the final flag set loads synchronously. Any other miss queues the key and
        /// returns an empty list, so callers at a table get nothing until the worker has loaded the
        /// player.
        /// </summary>
        public List<NoteDetails> GetPlayerNotes(int playerID, RennoRio.Business.Database.AbstractPostgre db, string pokerGameType, int numberOfPlayers, string tourneyNumber, bool isImmediate, bool isCritical, bool isAllowHoldem, bool isAllowOmaha, int averageStackSize, int upperLimit, string tableName, bool isReallyFuckingImmediate = false)
        {
            // Saved so the finally block can restore the caller's culture after the call has run
            // under en-US.
            System.Globalization.CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                // A player ID of zero is rejected with an exception, which the catch below logs
                // and rethrows.
                if (playerID == 0)
                {
                    throw new Exception("wtf");
                }
                // Stored on the instance, so whichever caller ran last decides the database held
                // here.
                this.db = db;
                CacheRequest request = new CacheRequest
                {
                    IsAllowHoldem = isAllowHoldem,
                    IsAllowOmaha = isAllowOmaha,
                    IsCritical = isCritical,
                    NumberOfPlayers = numberOfPlayers,
                    PlayerID = playerID,
                    PokerGameType = pokerGameType,
                    TourneyNumber = tourneyNumber
                };
                CacheRequest secondRequest = (CacheRequest)request.Clone();
                // The lookup, the queueing and any synchronous load all run under lockObj, so the
                // worker cannot swap or clear cachedPlayersEx partway through.
                lock (lockObj)
                {
                // if not in the cache, get it synchronously
                if (!cachedPlayersEx.ContainsKey(request.ToShortString()))
                    {
                        Logger.WriteLog("Player was not found in the cache", false);
                        // ExecuteBadgeRequest passes true for the final flag, so badge work on the
                        // worker thread loads notes synchronously instead of queueing them.
                        if (tableName == "" || isReallyFuckingImmediate)
                        {
                            Logger.WriteLog("Trying to load data immediately", false);
                            ExecuteCacheRequest(request);
                        }
                        else
                        {
                            Logger.WriteLog("Adding player to the queue", false);
                            if (!cachedPlayersEx.ContainsKey(request.ToShortString()))
                            {
                                // The queue is checked for the key first, so repeated misses for
                                // the same player while a load is pending queue it only once.
                                if (!requestedPlayersEx.Contains(secondRequest.ToShortString()))
                                {
                                    requestedPlayersEx.Enqueue(secondRequest.ToShortString());
                                }
                                Logger.WriteLog("retrieving: " + request.ToShortString() + " - 0* notes", false);
                                // Empty placeholder; a later call, made after the worker has
                                // loaded the key, returns the real notes.
                                return new List<NoteDetails>();
                            }
                        }
                    }
                    // Reached either on a hit or right after the synchronous load above.
                    List<NoteDetails> notes = cachedPlayersEx[request.ToShortString()];
                    Logger.WriteLog("retrieving: " + request.ToShortString() + " - " + notes.Count + " notes", false);
                    // Even on a hit the key is queued again, so the worker reloads this player in
                    // the background and later calls see refreshed notes.
                    if (!requestedPlayersEx.Contains(secondRequest.ToShortString()))
                    {
                        requestedPlayersEx.Enqueue(secondRequest.ToShortString());
                    }
                    // A new list is returned rather than the cached entry, so callers never
                    // receive the cache's own null or empty value.
                    if(notes == null || notes.Count == 0)
                    {
                        return new List<NoteDetails>();
                    }
                    // Values of 9999 and above mean no limit. With upperLimit 5,
                    // GetTruncSortedNotes sets the order, Take keeps its first five, and
                    // GetSortedNotes then reorders those five. The limit thus decides which notes
                    // survive, while the display order comes from the settings.
                    if(upperLimit < 9999)
                    {
                        notes = new List<NoteDetails>(GetTruncSortedNotes(notes).Take(upperLimit).ToArray());
                        notes = GetSortedNotes(notes);
                    } else
                    {
                        // Sorting also drops notes that fail IsFitToBeShown or whose prefix is not
                        // in GlobalController.OrderedPrefixes, unless the priority setting matches
                        // none of the known orders.
                        notes = GetSortedNotes(notes);
                    }
                    // A negative size skips the filter, and zero passes every note. A bound of 0
                    // means unbounded, and composite notes are always kept. With averageStackSize
                    // 30, a note ranged 20 to 40 stays, one with minimum 50 is dropped by the
                    // first pass, and one with maximum 25 is dropped by the second.
                    if(averageStackSize >= 0)
                    {
                        notes = new List<NoteDetails>(notes.Where(n => (n.MinimumAverageStackRange == 0 || averageStackSize == 0 || n.MinimumAverageStackRange <= averageStackSize) || n.Definition.IsComposite));
                        notes = new List<NoteDetails>(notes.Where(n => (n.MaximumAverageStackRange == 0 || averageStackSize == 0 || n.MaximumAverageStackRange >= averageStackSize) || n.Definition.IsComposite));
                    }
                    return notes;
                }
            } catch(Exception ex)
            {
                Logger.WriteLog("Error getting cached notes: " + ex.Message, false);
                Logger.WriteError("Error getting cached notes: " + ex.Message);
                throw(ex);
            } finally
            {
                // Runs on every path, including the early returns inside the lock.
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        /// <summary>
        /// Builds one composite note per composite definition by substituting the player's note
        /// values and HEM stats into its expression and evaluating it; output collects a readable
        /// trace of each substitution and result. filterDef replaces the whole definition list with
        /// that single definition, while a non-empty filterDefinition skips every definition with a
        /// different name. A definition that cannot be resolved leaves notes untouched for that
        /// definition.
        /// </summary>
        public static void SetCompositeNotes(Player player, List<NoteDetails> notes, CaddyModel model, out string output, string filterDefinition = "", ReadDescription filterDef = null)
        {
            // Composite notes are never set with the queues, instead they are populated in the back end
            output = "";
            List<ReadDescription> compositeDefinitions = model.ActiveNoteDefinitions.Where(d => d.IsComposite).ToList();
            if (filterDef != null)
            {
                compositeDefinitions.Clear();
                compositeDefinitions.Add(filterDef);
            }
            foreach (ReadDescription def in compositeDefinitions)
            {
                try
                {
                    if (filterDefinition != "" && filterDefinition != def.Name)
                    {
                        continue;
                    }
                    string resolvedExpression = def.CompositeExpression;
                    // Tokens are found by scanning the untouched expression while substitutions go
                    // into resolvedExpression, so replaced text never shifts the scan positions.
                    string expression = def.CompositeExpression;
                    // Each NC. token names a note definition, written either quoted, as NC."Some
                    // Name", or bare, as NC.Some_Name, where a bare name runs over letters, digits
                    // and underscores.
                    int index = expression.IndexOf("NC.");
                    String currentItem;
                    bool isFailed = false;
                    while (index != -1)
                    {
                        currentItem = "";
                        // For a quoted name the quotes stay in currentItem, so the replacement
                        // pattern matches the quoted text; they are trimmed only when comparing
                        // against note names.
                        if (expression[index + 3] == '"')
                        {
                            int start = index + 4;
                            int lastIndex = expression.IndexOf('"', start);
                            currentItem = "\"" + expression.Substring(start, lastIndex - start) + "\"";
                        }
                        else
                        {
                            // Bare names end at the first character that is not a letter, digit or
                            // underscore, so NC.VPIP-NC.PFR yields VPIP and then PFR.
                            for (int i = index + 3; i < def.CompositeExpression.Length; i++)
                            {
                                char c = def.CompositeExpression[i];
                                if (!Char.IsLetterOrDigit(c) && c != '_')
                                {
                                    break;
                                }
                                currentItem += c;
                            }
                        }
                        // Notes are matched by definition name; when several share that name, the
                        // first in list order supplies the value.
                        int count = notes.Where(n => n.Definition.Name == currentItem.Trim('"')).Count();
                        if (count > 0)
                        {
                            NoteDetails nd = notes.First(n => n.Definition.Name == currentItem.Trim('"'));
                            // Notes shown with opportunities contribute Success, and all others
                            // contribute Instances.
                            if (nd.ShowOpportunities)
                            {
                                output += "Replace: NC." + currentItem + " with " + nd.Success + "\r\n";
                                // The (?!\w) lookahead keeps NC.VPIP from also matching the start
                                // of NC.VPIP_3B. Regex.Replace changes every occurrence at once,
                                // so a token used twice is substituted on its first visit and the
                                // second visit finds nothing left to replace.
                                resolvedExpression = Regex.Replace(resolvedExpression, Regex.Escape("NC." + currentItem) + @"(?!\w)", (nd.Success).ToString());
                            }
                            else
                            {
                                output += "Replace: NC." + currentItem + " with " + nd.Instances + "\r\n";
                                resolvedExpression = Regex.Replace(resolvedExpression, Regex.Escape("NC." + currentItem) + @"(?!\w)", (nd.Instances).ToString());
                            }
                        }
                        else
                        {
                            // With IsUseZeroForNotFound a missing note counts as 0; otherwise the
                            // definition fails, the scan stops, and no composite note is made for
                            // it.
                            if (def.IsUseZeroForNotFound)
                            {
                                output += "NOT FOUND! Replace: NC." + currentItem + " with 0\r\n";
                                resolvedExpression = Regex.Replace(resolvedExpression, Regex.Escape("NC." + currentItem) + @"(?!\w)", "0");
                            }
                            else
                            {
                                output += currentItem + " NOT FOUND FOR PLAYER! FAIL!\r\n";
                                isFailed = true;
                                break;
                            }
                        }
                        index = expression.IndexOf("NC.", index + 1);
                    }
                    // A failed NC. lookup skips both the HEM pass and the evaluation for this
                    // definition.
                    if (isFailed)
                    {
                        continue;
                    }

                    // HEM. tokens take the same quoted or bare forms but are resolved through
                    // model.RequestHemStat, which reports back through IsFound and ReturnedValue
                    // on the args object.
                    int hemIndex = expression.IndexOf("HEM.");
                    while (hemIndex != -1)
                    {
                        currentItem = "";
                        if (expression[hemIndex + 4] == '"')
                        {
                            int start = hemIndex + 5;
                            int lastIndex = expression.IndexOf('"', start);
                            currentItem = "\"" + expression.Substring(start, lastIndex - start) + "\"";
                        }
                        else
                        {
                            for (int i = hemIndex + 4; i < def.CompositeExpression.Length; i++)
                            {
                                char c = def.CompositeExpression[i];
                                if (!Char.IsLetterOrDigit(c) && c != '_')
                                {
                                    break;
                                }
                                currentItem += c;
                            }
                        }

                        // The stat name sent out has underscores turned into spaces and quotes
                        // removed, so HEM.Went_to_SD asks for Went to SD, while the regex still
                        // replaces the token as written.
                        HM2StatValueRequestEventArgs args = new HM2StatValueRequestEventArgs
                        {
                            PlayerName = player.Name,
                            Site = AbstractPostgre.GetHemSite(player.Site),
                            RequestedStat = currentItem.Replace("_", " ").Replace("\"","")
                        };
                        model.RequestHemStat(args);
                        if (args.IsFound)
                        {
                            output += "Replace: " + args.RequestedStat + " with " + args.ReturnedValue + "\r\n";
                            resolvedExpression = Regex.Replace(resolvedExpression, Regex.Escape("HEM." + currentItem) + @"(?!\w)", args.ReturnedValue.ToString());
                        }
                        else
                        {
                            // Unlike NC. tokens there is no zero fallback: any missing HEM stat
                            // fails the definition.
                            output += args.RequestedStat + " NOT FOUND FOR PLAYER!  FAIL!\r\n";
                            isFailed = true;
                            break;
                        }

                        hemIndex = expression.IndexOf("HEM.", hemIndex + 1);
                    }
                    if (isFailed)
                    {
                        continue;
                    }

                    output += "Expression: " + resolvedExpression + "\r\n";

                    // A fresh parser evaluates the fully substituted expression with an empty
                    // variable table; a failure here is caught below and reported in output.
                    ExpressionParser ep = new ExpressionParser();
                    double result = ep.Parse(resolvedExpression, new System.Collections.Hashtable());
                    output += "Result: " + result.ToString("0.00") + "\r\n";
                    NoteDetails compositeNote = new NoteDetails();
                    compositeNote.ExpressionResult = result;
                    // The cast truncates toward zero, so a result of 12.7 gives 12 instances while
                    // ExpressionResult keeps 12.7; Opportunities is fixed at 100.
                    compositeNote.Instances = (int)result;
                    compositeNote.Prefix = def.Category;
                    compositeNote.Opportunities = 100;
                    compositeNote.Text = def.Output;
                    compositeNote.Definition = def;
                    compositeNote.ReadID = def.ID.ToString();
                    compositeNote.ShowPrefix = true;
                    compositeNote.ShowPercentage = true;
                    // Any earlier note for this definition is removed first, so the list holds one
                    // composite per definition.
                    notes.RemoveWhere(n => n.Definition.Name == def.Name);
                    notes.Add(compositeNote);
                }
                catch(Exception ex)
                {
                    Logger.WriteLog("Error creating composite note: " + ex.Message, false);
                    Logger.WriteError("Error creating composite note: " + ex.Message);
                    output += "Error: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Worker loop started by the constructor. Each pass sleeps 50 ms, then handles at most one
        /// queued note key and at most one badge key, so a burst of requests is spread over many
        /// passes.
        /// </summary>
        private void LoadLoop()
        {
            Thread.CurrentThread.Name = "NC note cache worker";
            // The worker also runs under en-US, matching the culture that GetPlayerNotes sets for
            // its own calls.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            while (!GlobalController.IsApplicationClosing && IsRunning)
            {
                CacheRequest request = null;
                try
                {
                    Thread.Sleep(50);
                    lock (lockObj)
                    {
                        // The lock covers only the dequeue, and the load below starts after it is
                        // released; the queued string is turned back into a CacheRequest.
                        if (requestedPlayersEx.Count > 0)
                        {
                            request = new CacheRequest(requestedPlayersEx.Dequeue());
                        }
                    }

                    if (request == null)
                    {
                        // When idle and holding more than 1000 entries, the whole note cache is
                        // replaced with an empty dictionary rather than trimmed, so later lookups
                        // miss and reload.
                        if (cachedPlayersEx.Count > 1000)
                        {
                            lock (lockObj)
                            {
                                cachedPlayersEx = new Dictionary<string, List<NoteDetails>>();
                            }
                        }
                    } else
                    {
                        ExecuteCacheRequest(request);
                    }

                    // RequestedBadges is a ConcurrentQueue, so badge keys are taken without
                    // lockObj; TryDequeue covers the queue emptying between the count check and
                    // the take.
                    if (RequestedBadges.Count > 0)
                    {
                        String req = "";
                        if (RequestedBadges.TryDequeue(out req))
                        {
                            ExecuteBadgeRequest(new CacheRequest(req));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteError("error loading player: " + ex.Message + " progress: " + progress);
                    Logger.WriteLog("error loading player: " + ex.Message + " progress: " + progress, false);
                }
            }
        }

        /// <summary>
        /// Computes the badge list for one player, table and prefix and stores it in CachedBadges.
        /// Badges come from two sources in order: first notes whose definition carries a badge,
        /// then color definitions whose stat criteria the player meets.
        /// </summary>
        public void ExecuteBadgeRequest(CacheRequest cr)
        {
            if (GlobalController.IsLogging)
            {
                Logger.WriteLog("Getting badges for player: " + cr.PlayerID + "\r\n\r\nIs critial:" + cr.IsCritical + "\r\ngame type:" + cr.PokerGameType + "\r\ngame size:" + cr.NumberOfPlayers + "\r\ntournament:" + cr.TourneyNumber + "\r\nprefix: " + cr.Prefix + "\r\naverage stack size:" + cr.AverageStackSize, false);
            }
            List<Badge> badges = new List<Badge>();
            List<NoteDetails> badgeNotes;
            List<NoteDetails> notes;
            // Known hero IDs take the table's notes from HeroTableNotes on the first database
            // instead of the player note cache.
            if (model.HeroTableNotes.KnownHeroIDs.Contains(cr.PlayerID))
            {
                notes = model.HeroTableNotes.GetHeroTableNotes(model.Databases[0].Name, cr.TableName);
            } else
            {
                // upperLimit 9999 disables truncation, and the final true forces a synchronous
                // load, so this call waits for the notes instead of getting the empty placeholder.
                notes = GetPlayerNotes(cr.PlayerID, model.Databases[0], cr.PokerGameType, cr.NumberOfPlayers, cr.TourneyNumber, false, false, cr.IsAllowHoldem, cr.IsAllowOmaha, cr.AverageStackSize, 9999, cr.TableName, true);
            }
            Logger.WriteLog("total notes found: " + notes.Count, false);
            // A definition carries a badge when it has a non-negative BadgeIndex or a non-empty
            // BadgeFile.
            badgeNotes = new List<NoteDetails>(notes.Where(n => n.Definition.BadgeIndex >= 0 || !String.IsNullOrEmpty(n.Definition.BadgeFile)));
            Logger.WriteLog("badge notes found: " + badgeNotes.Count, false);
            // An empty Prefix means no prefix filter, for notes and for color definitions alike.
            if (cr.Prefix != "")
            {
                Logger.WriteLog("filtering for prefix: " + cr.Prefix, false);
                badgeNotes = badgeNotes.Where(n => n.Prefix == cr.Prefix).ToList();
            }
            Logger.WriteLog("badge notes found2: " + badgeNotes.Count, false);
            List<ColorDefinition> defs = new List<ColorDefinition>(model.ColorManager.Definitions.Where(d => (d.BadgeIndex >= 0 || !String.IsNullOrEmpty(d.BadgeFile)) && !d.IsInactive));
            // With a prefix, a color definition survives if its own prefix equals the request's,
            // or if it has no prefix and every required note definition exists with Category equal
            // to the request's prefix. For prefix PF, an unprefixed definition requiring
            // definitions 5 and 7 is dropped when 7 belongs to another category.
            if (cr.Prefix != "")
            {
                // Removals go to a copy, so the loop over defs never enumerates a list that is
                // changing.
                List<ColorDefinition> defsToReturn = new List<ColorDefinition>(defs);
                foreach (ColorDefinition def in defs)
                {
                    if (def.Prefix == cr.Prefix)
                    {
                        continue;
                    }
                    // A matching prefix has already been ruled out, so this drops definitions with
                    // a different prefix and unprefixed ones with no note requirements.
                    if (def.RequiredNoteCaddy.Count == 0 || def.Prefix != "")
                    {
                        defsToReturn.Remove(def);
                        continue;
                    }
                    foreach (ReadRangeHolder rrh in def.RequiredNoteCaddy)
                    {
                        try
                        {
                            if (model.AllNoteDefinitions.Count(d => d.ID == rrh.DefinitionID) == 0 || model.AllNoteDefinitions.First(d => d.ID == rrh.DefinitionID).Category != cr.Prefix)
                            {
                                defsToReturn.Remove(def);
                                break;
                            }
                        } catch
                        {
                            // Any error during the lookup drops the definition as well.
                            defsToReturn.Remove(def);
                        }
                    }
                }
                defs = defsToReturn;
            }
            Logger.WriteLog("badge colors found: " + defs.Count, false);
            // Notes with higher NotePriority are added first, so their badges lead the list.
            // badges.Contains decides duplicates by Badge's own equality, and a failure while
            // building one badge skips just that badge.
            foreach (NoteDetails nd in badgeNotes.OrderByDescending(b => b.Definition.NotePriority))
            {
                try
              {
                    Badge b = new Badge();
                    b.Definition = nd.Definition;
                    // A non-negative BadgeIndex selects a built-in mapping and records the index
                    // as the image source; otherwise the image comes through the model's bitmap
                    // cache from BadgeFile.
                    if (nd.Definition.BadgeIndex >= 0)
                    {
                        b.Bitmap = model.BadgeMappings[nd.Definition.BadgeIndex].Bitmap;
                        b.ImageSource = "" + nd.Definition.BadgeIndex + "";
                    }
                    else
                    {
                        b.Bitmap = model.GetCachedBitmap(nd.Definition.BadgeFile);
                        b.ImageSource = nd.Definition.BadgeFile;
                    }
                    if (!badges.Contains(b))
                    {
                        badges.Add(b);
                    }
                }
                catch { }
            }

            // Color definitions need the player's stats, so the player and game context are looked
            // up only when at least one definition survived filtering.
            if (defs.Count > 0)
            {
                Player player = GlobalController.PlayerLibrary.GetPlayer(cr.PlayerID, model.Databases[0]);
                GameTypes gameType = GameTypes.Holdem;
                GameSizes gameSize = GameSizes.SixMax;
                TableTypes tableType = TableTypes.Cash;
                // Any game type containing omaha, in any letter case, counts as Omaha; everything
                // else stays hold'em.
                if (cr.PokerGameType.ToLower().Contains("omaha"))
                {
                    gameType = GameTypes.Omaha;
                }

                // NumberOfPlayers 0 means multi-table, above 6 full ring and exactly 2 heads-up;
                // anything else, such as 4, stays six-max.
                if (cr.NumberOfPlayers == 0)
                {
                    gameSize = GameSizes.MultiTable;
                }
                else if (cr.NumberOfPlayers > 6)
                {
                    gameSize = GameSizes.FullRing;
                }
                else if (cr.NumberOfPlayers == 2)
                {
                    gameSize = GameSizes.HeadsUp;
                }

                // Any non-empty tourney number makes this a tournament table; otherwise it stays
                // cash.
                if (!String.IsNullOrEmpty(cr.TourneyNumber))
                {
                    tableType = TableTypes.Tournament;
                }

                List<PlayerStats> allStats = CacheManager.GetPlayerStats(player, model.Databases, player.Site, tableType == TableTypes.Cash, tableType == TableTypes.Tournament, cr.TableName == "", true);
                if (allStats.Count == 0)
                {
                    allStats = new List<PlayerStats>();
                }

                foreach (ColorDefinition def in defs.OrderByDescending(b => b.Priority))
                {
                    foreach (PlayerStats ps in allStats)
                    {
                        // Multi-table requests accept stats of any size and type; otherwise a
                        // stats row must match both the derived size and the derived game type.
                        if (gameSize == GameSizes.MultiTable || (ps.GameSize == gameSize && ps.GameType == gameType))
                        {
                            string errorLog = "";
                            if (def.IsStatsMeetCriteria(player.Name, player.Site, ps, model.Databases, GlobalController.IsLogging, out errorLog, false))
                            {
                                try
                                {
                                    Badge b = new Badge();
                                    b.ColorDefinition = def;
                                    if (def.BadgeIndex >= 0)
                                    {
                                        b.Bitmap = model.BadgeMappings[def.BadgeIndex].Bitmap;
                                        b.ImageSource = "" + def.BadgeIndex + "";
                                    }
                                    else
                                    {
                                        b.Bitmap = model.GetCachedBitmap(def.BadgeFile);
                                        b.ImageSource = def.BadgeFile;
                                    }
                                    if (!badges.Contains(b))
                                    {
                                        badges.Add(b);
                                    }
                                    // Once a definition's first qualifying stats row has added its
                                    // badge, the remaining rows are skipped; if building the badge
                                    // throws, the next row is tried.
                                    break;
                                }
                                catch { }
                            }
                        }
                    }
                }

            }

            if (badges.Count() == 0)
            {
                badges = new List<Badge>();
            }
            // Badges are keyed by player ID, table name and prefix joined with tabs, so player 42
            // at table T1 with no prefix gives 42, tab, T1, tab. An existing entry is overwritten
            // with the new list.
            if (!CachedBadges.ContainsKey(cr.PlayerID + "" + "\t" + cr.TableName + "\t" + cr.Prefix))
            {
                CachedBadges.Add(cr.PlayerID + "" + "\t" + cr.TableName + "\t" + cr.Prefix, badges);
            }
            else
            {
                CachedBadges[cr.PlayerID + "" + "\t" + cr.TableName + "\t" + cr.Prefix] = badges;
            }
        }
    }
}
