using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NoteCaddy.Business;
using RennoRio.Business;
using Xunit;

namespace NoteCaddy.Tests
{
    public class ExpressionParserTests
    {
        [Theory]
        [InlineData("(12 + 3) / 2 >= 7 && 40 < 50", 1)]
        [InlineData("2 + 3 * 4 - 10 / 4", 11.5)]
        [InlineData("-(2 - 5) * 2", 6)]
        [InlineData("33.5 > 40 || 1 == 2", 0)]
        [InlineData("1 + 2 < 4 == 1 && !(3 != 3)", 1)]
        [InlineData("x * 2 <= 20.5", 1)]
        public void ReadsArithmeticComparisonsAndLogic(string expression, double expected)
        {
            Hashtable variables = new Hashtable { { "x", 10 } };
            Assert.Equal(expected, new ExpressionParser().Parse(expression, variables), 9);
        }

        [Theory]
        [InlineData("(1 + 2")]
        [InlineData("3 +")]
        [InlineData("4 = 4")]
        [InlineData("NC.Missing > 2")]
        [InlineData("1.2.3")]
        public void ThrowsOnWhatItCannotRead(string expression)
        {
            Assert.Throws<FormatException>(() => new ExpressionParser().Parse(expression, new Hashtable()));
        }
    }

    public class NoteCacheTests
    {
        private static ReadDescription Definition(string name, string category, int priority = 0, string composite = null)
        {
            return new ReadDescription { Name = name, Category = category, Output = name, NotePriority = priority, CompositeExpression = composite, IsComposite = composite != null };
        }

        private static NoteDetails Note(ReadDescription definition, int instances, int opportunities)
        {
            return new NoteDetails { Definition = definition, ReadID = definition.ID.ToString(), Prefix = definition.Category, Text = definition.Output, Instances = instances, Opportunities = opportunities };
        }

        [Fact]
        public void CompositeNotesReplaceNamesOfOtherNotesAndDropWhatTheyCannotReckon()
        {
            string folder = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(folder, "NoteCaddyDefinitions"), folder, true);
            model.PlayerNotes.NoteCache.IsRunning = false;
            ReadDescription foldFlop = Definition("FoldFlop", "F");
            ReadDescription openRaise = Definition("Open Raise", "PF");
            openRaise.IsShowOpportunities = true;
            ReadDescription zero = Definition("ZeroIfMissing", "M", composite: "NC.Nothing + 7");
            zero.IsUseZeroForNotFound = true;
            foreach (ReadDescription d in new[] {
                Definition("Sticky", "M", composite: "(NC.FoldFlop + NC.\"Open Raise\") / 2 >= 30"),
                zero,
                Definition("Missing", "M", composite: "NC.Nothing + 7"),
                Definition("Garbled", "M", composite: "NC.FoldFlop >") })
                model.ActiveNoteDefinitions.Add(d);
            List<NoteDetails> notes = new List<NoteDetails> { Note(foldFlop, 40, 80), Note(openRaise, 30, 100) };
            notes[1].ShowOpportunities = true;

            string log;
            NoteCache.SetCompositeNotes(new Player { Name = "villain" }, notes, model, out log);

            Dictionary<string, double> results = notes.Where(n => n.Definition.IsComposite).ToDictionary(n => n.Definition.Name, n => n.ExpressionResult);
            Assert.Equal(new Dictionary<string, double> { { "Sticky", 1 }, { "ZeroIfMissing", 7 } }, results);
            Assert.Contains("Replace: NC.\"Open Raise\" with 30", log);
            Assert.Contains("Nothing NOT FOUND FOR PLAYER! FAIL!", log);
            Assert.Contains("Error: Cannot read expression", log);
        }

        [Fact]
        public void LastPlayerTableNoteIsTheLatestSetForThatPlayerAndTable()
        {
            string folder = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(folder, "NoteCaddyDefinitions"), folder, true);
            model.PlayerNotes.NoteCache.IsRunning = false;

            model.PlayerNotes.SetLastPlayerTableNote("villain", "Table 1", "PF: opens wide");
            model.PlayerNotes.SetLastPlayerTableNote("villain", "Table 1", "F: folds to cbet");
            model.PlayerNotes.SetLastPlayerTableNote("villain", "Table 2", "T: barrels");

            Assert.Equal("F: folds to cbet", model.PlayerNotes.GetLastPlayerTableNote("villain", "Table 1"));
            Assert.Equal("", model.PlayerNotes.GetLastPlayerTableNote("hero", "Table 1"));
        }
    }
}
