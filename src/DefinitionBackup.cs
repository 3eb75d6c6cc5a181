/*
 * Waits in the background for up to five minutes, checking every 100 ms whether the application is
 * closing, then copies each XML file in the definition folder into a backup subfolder named for
 * today. If today's folder already exists, nothing is copied, so at most one backup is made per
 * calendar day. A file that fails to copy is skipped, and any other failure ends the work
 * silently.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using RennoRio.Business;
using System.Threading;

namespace NoteCaddy.Business
{
    public class DefinitionBackup : BackgroundWorker
    {
        private string definitionPath;

        public DefinitionBackup(string definitionPath)
        {
            this.definitionPath = definitionPath;
            this.DoWork += new DoWorkEventHandler(DefinitionBackup_DoWork);
        }

        void DefinitionBackup_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                DateTime dtStart = DateTime.Now;
                // The loop ends after more than five minutes or as soon as shutdown is flagged;
                // the check after the loop tells the two apart.
                while (true)
                {
                    if (GlobalController.IsApplicationClosing)
                        break;

                    TimeSpan diff = DateTime.Now - dtStart;
                    if (diff.TotalMinutes > 5)
                        break;
                    Thread.Sleep(100);
                }

                if (GlobalController.IsApplicationClosing)
                    return;
                // Month and day are not zero-padded, so month 3, day 5 gives a folder name ending
                // in "-3-5".
                string dir = definitionPath + "\\backup_" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day;
                if (Directory.Exists(dir))
                    return;
                Directory.CreateDirectory(dir);
                string[] xmlfiles = Directory.GetFiles(definitionPath, "*.xml");
                foreach (string xml in xmlfiles)
                {
					try {
						FileInfo info = new FileInfo(xml);
						File.Copy(xml, dir + "\\" + info.Name );
						
					} catch {
						continue;
					}
                }
            }
            catch
            {
            }
        }
    }
}
