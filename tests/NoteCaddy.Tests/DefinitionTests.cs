/*
 * Checks ReadDescription file storage and how CaddyModel manages definitions. That covers loading
 * a folder into active, inactive and all lists, sorting, popups, saving and renaming, copying,
 * deleting, toggling activity, deactivating composites that name unknown stats, and building the
 * global action sequences. Each instance gets its own output folder with a defs subfolder. Write
 * serialises a definition there, and Load reads the XML straight back without going through the
 * model. Model loads those folders into a model with no databases and waits for the sequences,
 * which are built in the background. Loading also changes GlobalController statics, so the tests
 * assert on those too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using NoteCaddy.Business;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    public class DefinitionTests
    {
        private string output;
        private string defs;

        public DefinitionTests()
        {
            output = ModelBehindGate.NewFolder();
            defs = Path.Combine(output, "defs");
            Directory.CreateDirectory(defs);
        }

        [Fact]
        public void EveryPropertyRoundTripsThroughXmlAndBinaryFiles()
        {
            // Gives every property a non-default value chosen by type: a string holds its property
            // name, a bool is true, an enum takes its second value, a number is 7, and a generic
            // list gets one element. A property the file formats drop then shows up as a
            // difference.
            ReadDescription original = new ReadDescription();
            foreach (PropertyInfo p in typeof(ReadDescription).GetProperties())
            {
                Type t = p.PropertyType;
                if (t == typeof(string)) p.SetValue(original, p.Name + " text", null);
                else if (t == typeof(bool)) p.SetValue(original, true, null);
                else if (t.IsEnum) p.SetValue(original, Enum.GetValues(t).GetValue(1), null);
                else if (t.IsPrimitive || t == typeof(decimal)) p.SetValue(original, Convert.ChangeType(7, t), null);
                else if (t.IsGenericType)
                {
                    Type item = t.GetGenericArguments()[0];
                    ((IList)p.GetValue(original, null)).Add(item == typeof(string) ? "item" : Activator.CreateInstance(item));
                }
            }
            // The loop set IsBinary to true, so it is cleared to write plain XML first.
            original.IsBinary = false;
            original.SaveToFile(Path.Combine(defs, "plain"));
            string text = File.ReadAllText(Path.Combine(defs, "plain.xml"));
            foreach (PropertyInfo p in typeof(ReadDescription).GetProperties())
                Assert.Contains("<" + p.Name + ">", text);
            // Both sides are compared as serialised XML, since ReadDescription is compared by
            // content here, not by reference.
            Assert.Equal(Xml(original), Xml(ReadDescription.LoadReadsFromDirectory(defs).Single()));

            // The plain file is removed so the folder holds one definition for the binary load.
            File.Delete(Path.Combine(defs, "plain.xml"));
            original.IsBinary = true;
            original.SaveToFile(Path.Combine(defs, "packed"));
            // The binary form uses the .n2d extension.
            Assert.True(File.Exists(Path.Combine(defs, "packed.n2d")));
            Assert.Equal(Xml(original), Xml(ReadDescription.LoadReadsFromDirectory(defs).Single()));
        }

        [Fact]
        public void LoadSplitsActiveAndInactiveAndAppendsNewCategories()
        {
            Write("A", "PF");
            Write("B", "Zed");
            Write("C", "F", d => d.IsActive = false);
            // D is a composite with expression "1" and is expected in none of the lists.
            Write("D", "R", d => { d.IsComposite = true; d.CompositeExpression = "1"; });
            CaddyModel model = Model(false);

            Assert.Equal(new[] { "A", "B" }, Names(model.ActiveNoteDefinitions));
            Assert.Equal(new[] { "C" }, Names(model.InactiveNoteDefinitions));
            Assert.Equal(new[] { "A", "B", "C" }, Names(model.AllNoteDefinitions));
            Assert.Equal(new[] { "A", "B" }, Names(GlobalController.NoteDefinitions));
            // The unknown category Zed is appended after the built-in groups.
            Assert.Equal("M;PF;F;T;R;Zed", model.Settings.Groupings);
            // Counting the groups from 0 (M, PF, F, T, R, Zed), Zed lands at 5.
            Assert.Equal(5, GlobalController.OrderedPrefixes["Zed"]);
        }

        [Fact]
        public void LoadSkipsBrokenFilesBackupsAndUnauthorisedBinaryDefinitions()
        {
            Write("A", "PF");
            // The model's licence key is empty and listed, so only the pack's refusal drops it.
            Write("Packed", "F", d => { d.IsBinary = true; d.PackID = 3; d.LicenseKeys.Add(""); });
            // Truncated XML; the load goes on and logs the file by name.
            File.WriteAllText(Path.Combine(defs, "Garbled.xml"), "<ReadDescription><Name>");
            // Definitions inside backup folders are not loaded.
            Directory.CreateDirectory(Path.Combine(defs, "backup_2020-1-1"));
            new ReadDescription { Name = "Old", Category = "T" }.SaveToFile(Path.Combine(defs, "backup_2020-1-1", "Old"));
            CaddyModel model = Model(false);

            Assert.Equal(new[] { "A" }, Names(model.AllNoteDefinitions));
            Logger.FlushLogs(null);
            Assert.Contains("Garbled.xml", File.ReadAllText(Path.Combine(output, "NoteCaddy error_log.txt")));
        }

        [Fact]
        public void OrderedNoteDefinitionsSortActiveOnesByPrefixRankThenName()
        {
            Write("b", "F");
            Write("a", "F");
            Write("c", "PF");
            Write("d", "M");
            Write("e", "M", d => d.IsActive = false);
            // Prefix ranks put M before PF before F, and names break the tie within F; the
            // inactive e is left out.
            Assert.Equal(new[] { "d", "c", "a", "b" }, Names(Model(false).OrderedNoteDefinitions));
        }

        [Fact]
        public void GetDefinitionsForPopupTakesDefaultOrManuallySetPopups()
        {
            Write("A", "PF", d => d.DefaultPopup = "P1");
            Write("B", "F", d => d.ManuallySetPopups.Add("P1"));
            Write("C", "T", d => d.DefaultPopup = "P2");
            Write("D", "R", d => { d.DefaultPopup = "P1"; d.IsActive = false; });
            // A matches by default popup and B by a manual one; D is inactive and C belongs to P2.
            Assert.Equal(new[] { "A", "B" }, Names(Model(false).GetDefinitionsForPopup("P1")));
        }

        [Fact]
        public void SaveDefinitionCreatesEditsAndRenames()
        {
            Write("A", "PF");
            Write("B", "F");
            CaddyModel model = Model(false);
            List<string> events = new List<string>();
            model.definitionCreated += (s, e) => events.Add("created " + e.Definition.Name);
            model.definitionModified += (s, e) => events.Add("modified " + e.Definition.Name);

            ReadDescription fresh = new ReadDescription { Name = "N", Category = "T" };
            // An empty original name marks a new definition.
            model.SaveDefinition(fresh, "");
            DateTime now = DateTime.Now;
            // Saving also copies into a dated backup folder whose month and day have no zero
            // padding.
            Assert.True(File.Exists(Path.Combine(defs, "backup_" + now.Year + "-" + now.Month + "-" + now.Day, "N.xml")));
            Assert.Equal(fresh.ID, Load("N").ID);
            Assert.Equal(new[] { "A", "B", "N" }, Names(model.ActiveNoteDefinitions));
            Assert.Contains(fresh, GlobalController.NoteDefinitions);

            ReadDescription copy = Load("A");
            copy.Output = "edited";
            model.SaveDefinition(copy, "A");
            Assert.Equal("edited", Load("A").Output);
            // The edited object replaces the loaded one in place in both lists.
            Assert.Same(copy, model.ActiveNoteDefinitions[0]);
            Assert.Same(copy, model.AllNoteDefinitions[0]);

            ReadDescription b = model.AllNoteDefinitions[1];
            b.Name = "B2";
            // Renaming deletes the old file and keeps the ID.
            model.SaveDefinition(b, "B");
            Assert.False(File.Exists(Path.Combine(defs, "B.xml")));
            Assert.Equal(b.ID, Load("B2").ID);
            // Only the first save counts as a creation, and the rename reports under the new name.
            Assert.Equal(new[] { "created N", "modified A", "modified B2" }, events);
        }

        [Fact]
        public void RenameOntoAnExistingNameIsRefused()
        {
            Write("A", "PF");
            Write("B", "F");
            CaddyModel model = Model(false);
            ReadDescription a = model.AllNoteDefinitions[0];
            a.Name = "B";

            // The refused rename leaves both files as they were.
            Assert.Throws<NonFatalException>(() => model.SaveDefinition(a, "A"));
            Assert.True(File.Exists(Path.Combine(defs, "A.xml")));
            Assert.Equal("F", Load("B").Category);
        }

        [Fact]
        public void SaveDefinitionAsWritesACopyWithNewIdAndFreshStatistics()
        {
            Write("A", "PF", d => { d.TotalInstances = 10; d.TotalOpportunities = 20; d.TotalRuntime = 5; });
            Write("B", "F");
            CaddyModel model = Model(false);
            ReadDescription created = null;
            model.definitionCreated += (s, e) => created = e.Definition;

            ReadDescription copy = Load("A");
            copy.Name = "A copy";
            // Cleared so WaitForSequences waits for the rebuild this save starts.
            model.IsGlobalSequencesLoaded = false;
            model.SaveDefinitionAs(copy);
            WaitForSequences(model);

            ReadDescription saved = Load("A copy");
            Assert.NotEqual(Load("A").ID, saved.ID);
            // The copy's statistics start over: -1, -1 and 0, while the original keeps its 10.
            Assert.Equal(new long[] { -1, -1, 0 }, new[] { saved.TotalInstances, saved.TotalOpportunities, saved.TotalRuntime });
            Assert.Equal(10, Load("A").TotalInstances);
            // The copy is inserted at the front of AllNoteDefinitions.
            Assert.Equal(new[] { "A copy", "A", "B" }, Names(model.AllNoteDefinitions));
            Assert.Same(model.AllNoteDefinitions[0], created);
            Assert.Equal(saved.ID, created.ID);
        }

        [Fact]
        public void DeleteNoteDefinitionRemovesItsFileAndListEntries()
        {
            Write("A", "PF");
            Write("C", "F", d => d.IsActive = false);
            ReadDescription packed = Write("P", "T", d => d.IsBinary = true);
            CaddyModel model = Model(false);

            model.DeleteNoteDefinition(model.InactiveNoteDefinitions[0]);
            // packed is the test's own object, not the instance held in the model's lists.
            model.DeleteNoteDefinition(packed);
            // Only A.xml remains; the binary P was stored as .n2d.
            Assert.Equal(new[] { "A.xml" }, Directory.GetFiles(defs).Select(Path.GetFileName));
            Assert.Empty(model.InactiveNoteDefinitions);
            Assert.Equal(new[] { "A" }, Names(model.AllNoteDefinitions));
        }

        [Fact]
        public void SetDefinitionActiveAndInactiveRewriteTheFileAndMoveIt()
        {
            Write("A", "PF");
            Write("C", "F", d => d.IsActive = false);
            CaddyModel model = Model(false);
            List<string> events = new List<string>();
            // Records the active count when the event fires. "off A 1" means it fires while A is
            // still in the active list.
            model.definitionInactivated += (s, e) => events.Add("off " + e.Definition.Name + " " + model.ActiveNoteDefinitions.Count);
            model.definitionActivated += (s, e) => events.Add("on " + e.Definition.Name);
            ReadDescription a = model.ActiveNoteDefinitions[0];
            ReadDescription c = model.InactiveNoteDefinitions[0];

            model.SetDefinitionInactive(a);
            model.SetDefinitionActive(c);

            Assert.False(Load("A").IsActive);
            Assert.True(Load("C").IsActive);
            Assert.Equal(new[] { c }, model.ActiveNoteDefinitions);
            Assert.Equal(new[] { a }, model.InactiveNoteDefinitions);
            // GlobalController follows the active list.
            Assert.Equal(new[] { c }, GlobalController.NoteDefinitions);
            Assert.Equal(new[] { "off A 1", "on C" }, events);
        }

        [Fact]
        public void SaveAllDefinitionsWritesActiveAndInactiveOnes()
        {
            Write("A", "PF");
            Write("C", "F", d => d.IsActive = false);
            CaddyModel model = Model(false);
            model.AllNoteDefinitions[0].TotalInstances = 42;
            model.AllNoteDefinitions[1].Output = "changed";

            model.SaveAllDefinitions();
            Assert.Equal(42, Load("A").TotalInstances);
            Assert.Equal("changed", Load("C").Output);
        }

        [Fact]
        public void FindBrokenDefinitionsDeactivatesCompositesNamingUnknownHemStats()
        {
            Write("Plain", "PF");
            Write("ByName", "F", d => Composite(d, "HEM.VPIP > 20"));
            Write("ByDisplayName", "T", d => Composite(d, "HEM.\"Fold to 3Bet\" > 50 and HEM.VPIP < 40"));
            Write("Made Up", "R", d => Composite(d, "HEM.Missing_One > 1"));
            Write("Second", "R", d => Composite(d, "HEM.VPIP > 1 and HEM.Made_Up > 1"));
            // Embedded model, with a color manager and a handler that supplies the known stats.
            CaddyModel model = Model(true);
            model.ColorManager = new ColorManager();
            model.statsTypesRequested += (s, e) => e.Stats = new List<HM2Stat>
            {
                new HM2Stat { Name = "VPIP", DisplayName = "VP$IP" },
                new HM2Stat { Name = "F3B", DisplayName = "Fold to 3Bet" }
            };

            model.FindBrokenDefinitions();
            // ByName matches the stat name VPIP, and ByDisplayName matches the quoted display
            // name. Made Up and Second each name a stat not in the list, and one unknown stat is
            // enough to break a composite.
            Assert.Equal(new[] { "Made Up", "Second" }, model.BrokenNoteDefinitions);
            Assert.Equal(new[] { "ByDisplayName", "ByName", "Plain" }, Names(model.ActiveNoteDefinitions));
            Assert.Equal(new[] { "Made Up", "Second" }, Names(model.InactiveNoteDefinitions));
            Assert.Empty(model.BrokenColorDefinitions);
            Assert.Empty(model.ActiveColorDefinitions);
        }

        [Fact]
        public void GlobalSequencesKeepTheFirstCollectionOfEachDescription()
        {
            Write("A", "PF", d => { Filters(d.PreflopActionFilters, "p1", "p2"); Filters(d.FlopActionFilters, "f1"); });
            Write("B", "F", d => { Filters(d.PreflopActionFilters, "p1", "p3"); Filters(d.RiverActionFilters, "r1"); });
            // C is inactive and repeats t1, yet one t1 still appears: sequences come from all
            // definitions, and repeats of a description collapse.
            Write("C", "T", d => { Filters(d.TurnActionFilters, "t1", "t1"); d.IsActive = false; });
            CaddyModel model = Model(false);

            Assert.Equal(new[] { "p1", "p2", "p3" }, model.PreflopGlobalSequences.Select(s => s.Description));
            // The first collection with a description is the one kept, as the same object.
            Assert.Same(model.AllNoteDefinitions[0].PreflopActionFilters[0], model.PreflopGlobalSequences[0]);
            Assert.Equal(new[] { "f1" }, model.FlopGlobalSequences.Select(s => s.Description));
            Assert.Equal(new[] { "t1" }, model.TurnGlobalSequences.Select(s => s.Description));
            Assert.Equal(new[] { "r1" }, model.RiverGlobalSequences.Select(s => s.Description));
        }

        [Fact]
        public void ASaveWhileTheSequencesAreRebuiltLeavesTheRebuildWhole()
        {
            CaddyModel model = Model(false);
            // 300 definitions with 15 unique descriptions each should give 4500 preflop sequences.
            for (int i = 0; i < 300; i++)
            {
                ReadDescription d = new ReadDescription { Name = "D" + i, Category = "PF" };
                Filters(d.PreflopActionFilters, Enumerable.Range(0, 15).Select(k => i + "_" + k).ToArray());
                model.AllNoteDefinitions.Add(d);
            }
            List<PlayerActionFilterCollection> old = model.PreflopGlobalSequences;
            Exception error = null;
            Thread rebuild = new Thread(() =>
            {
                // Calls the private rebuild through reflection with a null argument, catching any
                // failure for the assert.
                try { typeof(CaddyModel).GetMethod("LoadGlobalSequences", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(model, new object[] { null }); }
                catch (Exception e) { error = e; }
            });

            rebuild.Start();
            // Waits until the rebuild has published a new, non-empty list, then saves while it is
            // still running.
            while (rebuild.IsAlive && (model.PreflopGlobalSequences == old || model.PreflopGlobalSequences.Count == 0))
                Thread.Sleep(1);
            model.SaveDefinition(new ReadDescription { Name = "N", Category = "T" }, "");
            rebuild.Join();
            Assert.Null(error);
            // N has no filters, so a whole rebuild leaves exactly 4500.
            Assert.Equal(4500, model.PreflopGlobalSequences.Count);
        }

        /// <summary>
        /// Saves through SaveToFile and returns the same instance, so tests can compare it with
        /// what the model loaded.
        /// </summary>
        private ReadDescription Write(string name, string category, Action<ReadDescription> set = null)
        {
            ReadDescription d = new ReadDescription { Name = name, Category = category };
            if (set != null) set(d);
            d.SaveToFile(Path.Combine(defs, name));
            return d;
        }

        /// <summary>
        /// Reads the XML file directly, bypassing the model.
        /// </summary>
        private ReadDescription Load(string name)
        {
            using (FileStream stream = File.OpenRead(Path.Combine(defs, name + ".xml")))
                return (ReadDescription)new XmlSerializer(typeof(ReadDescription)).Deserialize(stream);
        }

        /// <summary>
        /// A model behind the gate on this test's folders, with no databases, its definitions
        /// loaded and the global sequences built.
        /// </summary>
        private CaddyModel Model(bool isEmbedded)
        {
            // Cleared so loading builds the prefix ranks from scratch.
            GlobalController.OrderedPrefixes = null;
            CaddyModel model = ModelBehindGate.Create(defs, output, isEmbedded);
            // Sets the private databases field to an empty list through reflection, so loading
            // queries no database.
            typeof(CaddyModel).GetField("databases", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(model, new List<AbstractPostgre>());
            // Cleared so the wait below only ends after this load's rebuild.
            model.IsGlobalSequencesLoaded = false;
            model.LoadNoteDefinitions();
            WaitForSequences(model);
            return model;
        }

        private static void WaitForSequences(CaddyModel model)
        {
            // Polls for up to five seconds, then fails if the sequences are still not built.
            for (int i = 0; i < 100 && !model.IsGlobalSequencesLoaded; i++)
                Thread.Sleep(50);
            Assert.True(model.IsGlobalSequencesLoaded);
        }

        private static void Composite(ReadDescription d, string expression)
        {
            d.IsComposite = true;
            d.CompositeExpression = expression;
        }

        private static void Filters(List<PlayerActionFilterCollection> filters, params string[] descriptions)
        {
            foreach (string description in descriptions)
                filters.Add(new PlayerActionFilterCollection { Description = description });
        }

        private static string[] Names(IEnumerable<ReadDescription> definitions)
        {
            return definitions.Select(d => d.Name).ToArray();
        }

        private static string Xml(ReadDescription definition)
        {
            // Serialises a definition so two of them can be compared by content.
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(ReadDescription)).Serialize(writer, definition);
            return writer.ToString();
        }
    }
}
