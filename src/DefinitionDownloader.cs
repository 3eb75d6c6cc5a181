/*
 * Fetches note definitions from the AuthUpdate SOAP service, deserializes each into a
 * ReadDescription, adds its tags and documentation from the service's listings, and writes it as
 * an XML file in the model's definition folder. Each dictionary key is passed to
 * GetNoteDefinitionsByPokerGame, and an empty ID list under a key means every definition returned
 * for it. Progress is reported once per definition. e.Result holds true on success or the caught
 * exception on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using RennoRio.Business.ServiceReference1;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using RennoRio.Business;

namespace NoteCaddy.Business
{
    public class DefinitionDownloader : BackgroundWorker
    {
        private Dictionary<long, List<long>> definitionsToDownload;
		private CaddyModel model;
		private NoteDefinition[] digestListing;

        public DefinitionDownloader(CaddyModel model, Dictionary<long, List<long>> definitionsToDownload)
        {
			this.model = model;
			WorkerReportsProgress = true;
            this.DoWork += new DoWorkEventHandler(DefinitionDownloader_DoWork);
            this.definitionsToDownload = definitionsToDownload;
		}

        void DefinitionDownloader_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
				AuthUpdateSoapClient client = new AuthUpdateSoapClient();
				System.Net.ServicePointManager.Expect100Continue = false;
				digestListing = client.GetDigestListing();
				List<DefinitionTag> alltags = client.GetAllDefinitionTags().ToList();
				List<DefinitionTagType> taglist = client.GetAllDefinitionTagTypes().ToList();
				List<long> distinctDownload = new List<long>();
				// IDs are added in dictionary order without removing duplicates, so an ID listed
				// under two keys is fetched twice and counted twice in the progress total.
				foreach (KeyValuePair<long, List<long>> pair in definitionsToDownload)
				{
					if (pair.Value.Count == 0)
					{
						List<NoteDefinition> dnotes = new List<NoteDefinition>(client.GetNoteDefinitionsByPokerGame(pair.Key));
						foreach (NoteDefinition nd in dnotes)
						{
							distinctDownload.Add(nd.ID);
						}
					}
					else
						distinctDownload.AddRange(pair.Value.ToArray());
				}

				ReportProgress(0, "Downloading 1 of " + distinctDownload.Count);
				int idx = 0;
				foreach (long definitionID in distinctDownload)
				{
					ArrayOfLong seek = new ArrayOfLong();
					seek.Add(definitionID);
					NoteDefinitionXML[] xmlList = client.GetNoteDefinitionsXml(seek);
					if (xmlList.Length > 0)
					{
						NoteDefinitionXML ndx = xmlList[0];
						byte[] xBytes = System.Text.Encoding.UTF8.GetBytes(ndx.XML);
						MemoryStream ms = new MemoryStream(xBytes);
						XmlSerializer ser = new XmlSerializer(typeof(ReadDescription));
						ReadDescription definition = (ReadDescription)ser.Deserialize(ms);
						definition.State = ReadDescriptionStates.inProgress;
						foreach (DefinitionTag tag in alltags.Where(t => t.NoteDefinitionID == definitionID))
						{
							// First throws when no tag type matches. That ends the whole run
							// through the outer catch, with the exception in e.Result.
							definition.Tags.Add(taglist.First(tt => tt.ID == tag.TagType).Description);
						}

						// Likewise throws if the ID is missing from the digest listing, which
						// aborts the remaining downloads.
						definition.Documentation = digestListing.First(listed => listed.ID == definitionID).Description;
						string shortName = definition.Name + ".xml";
						// A name with characters that are not allowed in a file name is not
						// written. An existing file is never overwritten, so a local copy with the
						// same name is kept.
						if (IsPlainFileName(shortName))
						{
							string fname = model.DefinitionPath + "\\" + shortName;
							if (!File.Exists(fname))
							{
								using (TextWriter writer = new StreamWriter(fname))
								{
									ser.Serialize(writer, definition);
								}
							}
						}

						if (!string.IsNullOrEmpty(definition.DefaultPopup) && !string.IsNullOrEmpty(GlobalController.HemPopupsLocation))
						{
							AddDefinitionToPopup(definition);
						}
						
					}
					idx++;
					// Integer arithmetic: with 3 definitions, the first gives 1*100/3 = 33 and the
					// last gives exactly 100.
					var percentComplete = ((idx*100)/distinctDownload.Count);
					ReportProgress(percentComplete, "Downloading " + idx + " of " + distinctDownload.Count);

				}

				ReportProgress(100, "Downloads complete");
				e.Result = true;
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }
		
		/// <summary>
		/// True only for a non-empty name with none of the platform's invalid file-name characters.
		/// Path separators count as invalid, so the file always lands directly in the definition
		/// folder.
		/// </summary>
		private static bool IsPlainFileName(string name)
		{
			return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		/// <summary>
		/// Adds the definition's name as a line to its default popup's .txt file in the popups
		/// folder, unless some line already equals it exactly. A missing file is created by the
		/// append. Errors are logged rather than thrown. The guard is repeated here because the
		/// method is public and can be called without the check made in DoWork.
		/// </summary>
		public static void AddDefinitionToPopup(ReadDescription definition)
		{
			try
			{
				// Each popup is a plain file in the popups folder, listing its definitions by name, one a line.
				if (string.IsNullOrEmpty(definition.DefaultPopup) || string.IsNullOrEmpty(GlobalController.HemPopupsLocation)) return;

				string popupFile = Path.Combine(GlobalController.HemPopupsLocation, definition.DefaultPopup + ".txt");
				if (!File.Exists(popupFile) || !File.ReadAllLines(popupFile).Contains(definition.Name))
				{
					File.AppendAllText(popupFile, definition.Name + Environment.NewLine);
				}
			}
			catch (System.Exception)
			{
				Logger.WriteLog("Error adding definition " + definition.Name + " to popup", false);
			}
		}
	}
}
