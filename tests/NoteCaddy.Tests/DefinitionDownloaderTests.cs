/*
 * Checks how CaddyModel fetches missing definitions from a catalogue and how it writes popup list
 * files. The catalogue folder is named by the NOTECADDY_CATALOGUE environment variable, which
 * tests set and then clear. WriteDefinition fills such a folder with one XML file per definition
 * and one tab-separated index line per entry. Downloads run on background workers, so the tests
 * poll the model's lists or wait on a completion event before they assert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using NoteCaddy.Business;
using RennoRio.Business;
using Xunit;

namespace NoteCaddy.Tests
{
    public class DefinitionDownloaderTests
    {
        /// <summary>
        /// This environment variable is process-wide, so each test that sets it clears it again.
        /// </summary>
        private const string CatalogueVariable = "NOTECADDY_CATALOGUE";

        [Fact]
        public void EmptyEmbeddedInstallDownloadsPokerGame4AndReloads()
        {
            string root = ModelBehindGate.NewFolder();
            string definitions = Path.Combine(root, "NoteCaddyDefinitions");
            Directory.CreateDirectory(definitions);
            string catalogue = ModelBehindGate.NewFolder();
            // Two entries are for game 4 and one is for game 2; only the two game-4 entries should
            // arrive.
            WriteDefinition(catalogue, 11, 4, "Limper", "Limps often", "Preflop", "Passive");
            WriteDefinition(catalogue, 12, 4, "Donker", "Leads into the raiser", "Postflop");
            WriteDefinition(catalogue, 13, 2, "Stud bettor", "Another game");
            Environment.SetEnvironmentVariable(CatalogueVariable, catalogue);
            GlobalController.HemPopupsLocation = null;
            // Embedded install with an empty definitions folder, which is the case that should
            // start a download.
            CaddyModel model = ModelBehindGate.Create(definitions, root, true);

            model.LoadNoteDefinitions();
            // Polls for up to 10 seconds until both definitions are active, then pauses again
            // before files are listed.
            for (int i = 0; i < 100 && model.ActiveNoteDefinitions.Count < 2; i++) Thread.Sleep(100);
            Thread.Sleep(500);
            Environment.SetEnvironmentVariable(CatalogueVariable, null);

            // Files are named after the definition name, not after the catalogue id.
            Assert.Equal(new[] { "Donker.xml", "Limper.xml" }, Directory.GetFiles(definitions).Select(Path.GetFileName).OrderBy(n => n));
            ReadDescription limper;
            using (StreamReader reader = new StreamReader(Path.Combine(definitions, "Limper.xml")))
                limper = (ReadDescription)new XmlSerializer(typeof(ReadDescription)).Deserialize(reader);
            // Tags and documentation come from the index line, since the XML held only name and
            // category; the state is expected to be inProgress.
            Assert.Equal(new[] { "Preflop", "Passive" }, limper.Tags);
            Assert.Equal("Limps often", limper.Documentation);
            Assert.Equal(ReadDescriptionStates.inProgress, limper.State);
            Assert.Equal(new[] { "Donker", "Limper" }, model.ActiveNoteDefinitions.Select(d => d.Name).OrderBy(n => n));
        }

        [Fact]
        public void WithNoCatalogueTheWorkersResultIsTheException()
        {
            Environment.SetEnvironmentVariable(CatalogueVariable, null);
            string root = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(root, "NoteCaddyDefinitions"), root, true);
            // Asks for game 4 with an empty id list while no catalogue is configured.
            DefinitionDownloader downloader = new DefinitionDownloader(model, new Dictionary<long, List<long>> { { 4, new List<long>() } });
            object result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Only e.Result is read: the failure is expected to arrive as the result rather than
            // as e.Error.
            downloader.RunWorkerCompleted += (s, e) => { result = e.Result; done.Set(); };

            downloader.RunWorkerAsync();

            Assert.True(done.WaitOne(10000));
            Assert.IsAssignableFrom<Exception>(result);
        }

        [Fact]
        public void SettingHemPopupsLocationListsEachActiveDefinitionInItsPopupOnce()
        {
            string root = ModelBehindGate.NewFolder();
            string popups = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(root, "NoteCaddyDefinitions"), root, true);
            model.ActiveNoteDefinitions.Add(new ReadDescription { Name = "Limper", DefaultPopup = "Preflop" });
            model.ActiveNoteDefinitions.Add(new ReadDescription { Name = "Squeezer", DefaultPopup = "Preflop" });
            model.ActiveNoteDefinitions.Add(new ReadDescription { Name = "Donker", DefaultPopup = "Flop" });
            // A definition with no default popup gets no file.
            model.ActiveNoteDefinitions.Add(new ReadDescription { Name = "No popup" });
            // Inactive definitions are left out even when they have a popup.
            model.InactiveNoteDefinitions.Add(new ReadDescription { Name = "Sleeper", DefaultPopup = "River", IsActive = false });

            // Set twice so the check also shows that a second write does not duplicate lines.
            model.HemPopupsLocation = popups;
            model.HemPopupsLocation = popups;
            // The static is cleared so later tests start without a popup folder.
            GlobalController.HemPopupsLocation = null;

            // One file per distinct popup of the active definitions.
            Assert.Equal(new[] { "Flop.txt", "Preflop.txt" }, Directory.GetFiles(popups).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "Limper", "Squeezer" }, File.ReadAllLines(Path.Combine(popups, "Preflop.txt")));
            Assert.Equal(new[] { "Donker" }, File.ReadAllLines(Path.Combine(popups, "Flop.txt")));
        }

        /// <summary>
        /// Writes a definition's XML into the catalogue folder and its line into index.txt.
        /// </summary>
        private static void WriteDefinition(string catalogue, long id, int pokerGame, string name, string description, params string[] tags)
        {
            using (StreamWriter writer = new StreamWriter(Path.Combine(catalogue, id + ".xml")))
                new XmlSerializer(typeof(ReadDescription)).Serialize(writer, new ReadDescription { Name = name, Category = "PF" });
            // Appends, so repeated calls build one index. Each line holds id, game, description
            // and then tags, separated by tabs and ended by a newline.
            File.AppendAllText(Path.Combine(catalogue, "index.txt"), string.Join("\t", new[] { id.ToString(), pokerGame.ToString(), description }.Concat(tags)) + "\n");
        }
    }
}
