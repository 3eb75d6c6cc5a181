/*
 * Exports notes as a background job. Each database's note summary is turned into tab-aligned text
 * lines in one buffer, which is then written to NOTES_EXPORT.txt in the working directory and
 * opened. Progress is reported per note row. The worker's result is true on success or the caught
 * exception on failure.
 */
using RennoRio.Business;
using RennoRio.Business.Database;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NoteCaddy.Business
{
    /// <summary>
    /// Background worker for exporting notes to a text file
    /// </summary>
    public class NoteExporter : BackgroundWorker
    {
        /// <summary>
        /// List of databases to select notes from
        /// </summary>
        List<AbstractPostgre> databases;

        /// <summary>
        /// True if the note manual notes should be included
        /// </summary>
        bool includeManual;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="databases">List of databases to select notes from</param>
        /// <param name="includeManual">True if the note manual notes should be included</param>
        public NoteExporter(List<AbstractPostgre> databases, bool includeManual)
        {
            this.databases = databases;
            this.includeManual = includeManual;

            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;

            // Hooking DoWork means RunWorkerAsync runs the export on a worker thread, and callers
            // read the outcome from the completed event's Result.
            this.DoWork += new DoWorkEventHandler(NoteExporter_DoWork);
        }

        /// <summary>
        /// Called when started to create the file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void NoteExporter_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Fixes the worker thread's culture so numbers and other values concatenated into
                // the text format the same way on every machine.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                StringBuilder sb = new StringBuilder();

                int databasesDone = 0;
                foreach (AbstractPostgre db in databases)
                {
                    DataTable notes = db.GetNoteSummary();

                    sb.Append("------------------------------------------------------\r\n" +
                              "Database: " + db.Name + "\tMax hand processed: " + db.MaximumCashHandProcessed + "\r\n" +
                              "------------------------------------------------------\r\n\r\n");

                    // Starts at 1 so that the last row of a database reports that database's full
                    // share of progress.
                    int notesDone = 1;
                    foreach (DataRow dr in notes.Rows)
                    {
                        string note = "";
                        // Cancelling returns early, so no file is written and e.Result stays
                        // unset.
                        if (this.CancellationPending || GlobalController.IsApplicationClosing) return;
                        if (dr["note"].ToString().Trim() != "")
                        {
                            // Each line of a multi-line note becomes its own export line, prefixed
                            // with the player name.
                            string[] split = dr["note"].ToString().Trim().Split(new char[] { '\n' });
                            foreach (string s in split)
                            {
                                // Names shorter than 7 characters get five tabs, names longer than
                                // 14 get three, and the rest get four, so the note text lines up
                                // roughly in one column.
                                string spaces = "\t\t\t\t";
                                if (dr["playername"].ToString().Length < 7)
                                {
                                    spaces += "\t";
                                }
                                else if (dr["playername"].ToString().Length > 14)
                                {
                                    spaces = "\t\t\t";
                                }
                                // When manual notes are excluded, only lines containing "(" are
                                // kept.
                                if (this.includeManual == true || s.Contains("("))
                                {
                                    note = dr["playername"].ToString() + ":" + spaces + s.Trim();
                                    // If building the game type suffix fails, the line is still
                                    // exported without it.
                                    try
                                    {
                                        if (dr.Table.Columns.Contains("gametype"))
                                        {
                                            note = note + spaces + "[" + dr["gametype"] + " " + RennoRio.Business.Hand.MediumSizeDescription(dr["gamesize"].ToString()) + "]";
                                        }
                                    }
                                    catch { }
                                    note += "\r\n";
                                    sb.Append(note);
                                }
                            }
                        }
                        // With integer division, 2 databases, 50 rows, databasesDone 1 and
                        // notesDone 25 give 100/2 = 50 plus 2500/100 = 25, which is 75 percent.
                        int percent = databasesDone * 100 / databases.Count;

                        percent = percent + (notesDone * 100 / (notes.Rows.Count * databases.Count));
                        // note holds only the row's last kept line, or is empty if no line was
                        // kept.
                        this.ReportProgress(percent, "Exported " + note);
                        ++notesDone;
                    }
                    ++databasesDone;
                }

                // write the output to disk
                using (StreamWriter sw = new StreamWriter(@"NOTES_EXPORT.txt", false))
                {
                    sw.Write(sb.ToString());
                    sw.Close();
                }

                // open the output file
                Process p = new Process();
                p.StartInfo.FileName = @"NOTES_EXPORT.txt";
                // Starts the exported file by name, so the system opens it with its associated
                // program.
                p.Start();

                this.ReportProgress(100, "finished");

                e.Result = true;
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }
    }
}
