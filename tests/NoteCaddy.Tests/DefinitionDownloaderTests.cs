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
        private const string CatalogueVariable = "NOTECADDY_CATALOGUE";

        [Fact]
        public void WithNoCatalogueTheWorkersResultIsTheException()
        {
            Environment.SetEnvironmentVariable(CatalogueVariable, null);
            string root = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(root, "NoteCaddyDefinitions"), root, true);
            DefinitionDownloader downloader = new DefinitionDownloader(model, new Dictionary<long, List<long>> { { 4, new List<long>() } });
            object result = null;
            ManualResetEvent done = new ManualResetEvent(false);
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
            model.ActiveNoteDefinitions.Add(new ReadDescription { Name = "No popup" });
            model.InactiveNoteDefinitions.Add(new ReadDescription { Name = "Sleeper", DefaultPopup = "River", IsActive = false });

            model.HemPopupsLocation = popups;
            model.HemPopupsLocation = popups;
            GlobalController.HemPopupsLocation = null;

            Assert.Equal(new[] { "Flop.txt", "Preflop.txt" }, Directory.GetFiles(popups).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "Limper", "Squeezer" }, File.ReadAllLines(Path.Combine(popups, "Preflop.txt")));
            Assert.Equal(new[] { "Donker" }, File.ReadAllLines(Path.Combine(popups, "Flop.txt")));
        }
    }
}
