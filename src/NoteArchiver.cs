/*
 * Reads notes from a list of databases on a background thread and saves them as one XML safe point
 * in a safepoints folder beside the running executable. DoWork walks the databases in order, adds
 * one export entry per database, and reports progress spread across all of them. The file is
 * written only if the loop finishes without being cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business
{
    public class NoteArchiver : BackgroundWorker
    {
        private List<AbstractPostgre> databases;
        /// <summary>
        /// The worker keeps this list and reads it only when it runs; progress and cancellation are
        /// switched on because DoWork uses both.
        /// </summary>
        public NoteArchiver(List<AbstractPostgre> databases)
        {
            this.databases = databases;
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            this.DoWork += new DoWorkEventHandler(NoteArchiver_DoWork);
        }

        void NoteArchiver_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.WriteLog("starting safe point", false);

            int databasesDone = 0;

            ExportedData sp = new ExportedData();

            foreach (AbstractPostgre db in databases)
            {
                Logger.WriteLog("database " + db.Name, false);
                ExportedDatabase spDatabase = new ExportedDatabase();
                spDatabase.Name = db.Name;
                sp.Databases.Add(spDatabase);

                int percentage;

                // Notes are read only when the runtime type is exactly Hm2Postgre, so a subclass
                // does not match; any other database still gets an empty entry.
                if (db.GetType() == typeof(Hm2Postgre))
                {
                    DataTable notes = db.GetNoteSummary();
                    int notesDone = 0;

                    Logger.WriteLog("notes: " + notes.Rows.Count, false);

                    foreach (DataRow r in notes.Rows)
                    {
                        // Returning here skips the save, so a cancelled run writes no file.
                        if (CancellationPending)
                            return;

                        DateTime datenote = new DateTime();
                        ExportedNote spNote = new ExportedNote();
                        // If parsing fails, TryParse sets datenote to DateTime.MinValue.
                        DateTime.TryParse(r["date_note"].ToString(), out datenote);
                        spNote.NoteDate = datenote;
                        spNote.Text = r["note"].ToString();
                        spNote.SpecialChar = r["icon_id"].ToString();
                        spNote.PlayerID = (int)r["player_id"];

                        Logger.WriteLog("note: " + spNote.ToString(), false);

                        spDatabase.ExportedNotes.Add(spNote);
                        notesDone += 1;

                        // Each database gets an equal share of 100. With 2 databases, after 2 of 4
                        // notes in the second: 1*100/2 = 50, plus 2*100/4/2 = 25, giving 75.
                        percentage = databasesDone * 100 / databases.Count;
                        percentage += notesDone * 100 / notes.Rows.Count / databases.Count;

                        // Kept at 99 so that 100 is reported only after the file is saved.
                        if (percentage == 100)
                            percentage = 99;

                        ReportProgress(percentage);
                    }
                }

                databasesDone += 1;
            }

            Logger.WriteLog("trying to save safe point", false);

            string xmlPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            if (!Directory.Exists(xmlPath + "\\safepoints"))
                Directory.CreateDirectory(xmlPath + "\\safepoints");
            // The name is the local date as a four-digit year, two-digit month and two-digit day.
            sp.FileName = xmlPath + "\\safepoints\\" + DateTime.Now.Year + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".xml";
            sp.Save();

            Logger.WriteLog("saved", false);

            ReportProgress(100);
        }
    }
}
