/*
 * Checks that the settings, word-mapping and tag files are written with their defaults on first
 * load and read back after a save. It also checks that a settings file which fails to load is kept
 * as a .bak copy and reported in the error log, and that messages logged from outside reach the
 * log files. The tests point static GlobalController fields such as OutputPath, OrderedPrefixes
 * and IsLogging at a fresh folder, which is why the assembly turns test parallelization off.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NoteCaddy.Business;
using RennoRio.Business;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoteCaddy.Tests
{
    public class SettingsAndLogTests
    {
        [Fact]
        public void SettingsLoadWritesDefaultsThenReadsThemBack()
        {
            string folder = ModelBehindGate.NewFolder();
            GlobalController.OutputPath = folder;
            GlobalController.OrderedPrefixes = null;

            CaddySettings first = CaddySettings.Load();
            Assert.True(File.Exists(Path.Combine(folder, "CaddySettings.xml")));
            Assert.Equal("M;PF;F;T;R", first.Groupings);

            first.ThreadCount = 3;
            first.Save();
            // Cleared again so the second Load has to rebuild the prefix order from the saved
            // Groupings; ordered by value, the result must give M, PF, F, T, R, the order of the
            // Groupings string.
            GlobalController.OrderedPrefixes = null;
            CaddySettings second = CaddySettings.Load();

            Assert.Equal(3, second.ThreadCount);
            Assert.Equal(new[] { "M", "PF", "F", "T", "R" }, GlobalController.OrderedPrefixes.OrderBy(p => p.Value).Select(p => p.Key));
            Assert.Equal("priority;relevance;opportunities;alphabetical", second.PriorityList.ToString<string>());
        }

        [Fact]
        public void ASettingsFileThatCannotBeReadIsReportedAndKept()
        {
            string folder = ModelBehindGate.NewFolder();
            GlobalController.OutputPath = folder;
            GlobalController.OrderedPrefixes = null;
            CaddySettings mine = CaddySettings.Load();
            mine.ThreadCount = 3;
            // A site name that does not exist makes the next Load of this file fail, so the
            // ThreadCount of 3 must not come back.
            mine.SiteList = "NoSuchSite";
            mine.Save();

            GlobalController.OrderedPrefixes = null;
            Assert.NotEqual(3, CaddySettings.Load().ThreadCount);
            // Flushes the queued log lines so the error log exists before it is read.
            Logger.FlushLogs(null);
            // The file that failed to load is kept as CaddySettings.xml.bak, with the saved value
            // still in it.
            Assert.Contains("<ThreadCount>3</ThreadCount>", File.ReadAllText(Path.Combine(folder, "CaddySettings.xml.bak")));
            Assert.Contains("NoSuchSite", File.ReadAllText(Path.Combine(folder, "NoteCaddy error_log.txt")));
        }

        [Fact]
        public void WordMappingsWriteDefaultsOnFirstRunAndReadBackASavedFile()
        {
            string folder = ModelBehindGate.NewFolder();
            string file = Path.Combine(folder, "defaultmappings.xml");

            // No file exists yet in the new folder, so loading writes the default mappings to it.
            WordMappings defaults = WordMappings.LoadFromFile(file);
            Assert.True(File.Exists(file));
            Assert.Equal("Under the Gun", defaults.Words["UnderTheGun"]);

            defaults.Words["Button"] = "BTN";
            defaults.SaveToFile(file);
            Assert.Equal("BTN", WordMappings.LoadFromFile(file).Words["Button"]);
        }

        [Fact]
        public void TagCollectionWritesDefaultsOnFirstRunAndReadsBackASavedFile()
        {
            string file = Path.Combine(ModelBehindGate.NewFolder(), "NoteCaddyTags.xml");

            TagCollection defaults = TagCollection.LoadFromFile(file);
            Assert.Contains("Wet Flops", defaults.Tags);

            defaults.Tags.Add("Mine");
            defaults.SaveToFile(file);
            Assert.Contains("Mine", TagCollection.LoadFromFile(file).Tags);
        }

        [Fact]
        public void LogExternalReachesTheLogFiles()
        {
            string folder = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(folder, "NoteCaddyDefinitions"), folder, false);
            GlobalController.IsLogging = true;

            model.LogExternal("host says hello");
            model.LogExternalError("host says oops");
            string log = Path.Combine(folder, "NoteCaddy LOG.txt");
            string errors = Path.Combine(folder, "NoteCaddy error_log.txt");
            // The log may not be written at once: this polls up to 50 times, 100 ms apart (about 5
            // s), flushing each time, until both files exist and the log holds the error line.
            for (int i = 0; i < 50 && !(File.Exists(errors) && File.Exists(log) && File.ReadAllText(log).Contains("oops")); i++)
            {
                Thread.Sleep(100);
                Logger.FlushLogs(null);
            }
            // Turned off before the asserts so a failing assertion cannot leave logging on for
            // later tests.
            GlobalController.IsLogging = false;

            Assert.Contains("host says hello", File.ReadAllText(log));
            Assert.Contains("host says oops", File.ReadAllText(log));
            Assert.Contains("host says oops", File.ReadAllText(errors));
        }
    }
}
