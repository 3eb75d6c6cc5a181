/*
 * Checks notes on their own: formatting a note line and parsing it back, merging equal notes at a
 * hero table and across two lists, the rule for showing a note, the deviation from a definition's
 * overall rate, and the words the formatter looks up. Most notes share one definition through
 * Note, so they count as equal unless their game size differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NoteCaddy.Business;
using RennoRio.Business;
using Xunit;

namespace NoteCaddy.Tests
{
    public class NoteDetailsTests
    {
        /// <summary>
        /// Shared by every note the helper builds, so those notes have the same ReadID and
        /// definition, which is what lets the merge tests treat them as the same read.
        /// </summary>
        private static readonly ReadDescription Definition = new ReadDescription() { Category = "F", Output = "c-bets" };

        private static NoteDetails Note(string text, int instances, int opportunities)
        {
            return new NoteDetails()
            {
                Prefix = "F", Text = text, ReadID = Definition.ID.ToString(), Definition = Definition,
                Instances = instances, Opportunities = opportunities, GameSize = GameSizes.SixMax
            };
        }

        [Fact]
        public void NoteLinesRoundTripAndLinesWithoutAKnownPrefixAreManual()
        {
            // Only prefixes in this table are parsed as prefixes, so the parse below needs "F"
            // here; a line whose leading word before a colon is not in the table is kept whole as
            // a manual note.
            GlobalController.OrderedPrefixes = new Dictionary<string, int>() { { "M", 0 }, { "PF", 1 }, { "F", 2 } };
            NoteDetails note = Note("c-bets 3/4 pot", 3, 5);
            note.ShowPrefix = note.ShowOpportunities = note.ShowPercentage = true;
            // The count pair comes from Instances and Opportunities, and 3 of 5 gives the 60%
            // shown.
            Assert.Equal("F: c-bets 3/4 pot (3/5) 60%", note.ToString());

            NoteDetails read = NoteDetails.GetDetailsFromText(note.ToString());
            Assert.Equal(new object[] { "F", "c-bets 3/4 pot", 3, 5, true, true }, new object[] { read.Prefix, read.Text, read.Instances, read.Opportunities, read.ShowOpportunities, read.ShowPercentage });
            Assert.Equal(note.ToString(), read.ToString());

            foreach (string line in new[] { "Fish: calls too much (2/3)", "c-bets (1/2)" })
            {
                // Both lines get the manual prefix "M" and keep their bracketed counts as plain
                // text, so turning on ShowPercentage adds nothing to their output.
                NoteDetails manual = NoteDetails.GetDetailsFromText(line);
                Assert.Equal("M", manual.Prefix);
                Assert.Equal(line, manual.Text);
                manual.ShowPercentage = true;
                Assert.Equal(line, manual.ToString());
            }
        }

        [Fact]
        public void HeroTableNotesCombineEqualNotesIntoANewNoteWithTheNewerText()
        {
            HeroTableNotes hero = new HeroTableNotes(null);
            TablePlayer tp = new TablePlayer() { Player = new Player() { Id = 7 }, CurrentHand = new PlayerHand() { Hand = new Hand() { Text = "hand" } } };
            NoteDetails older = Note("old text", 1, 1);
            older.LastModified = DateTime.Now.AddMinutes(-1);
            older.GuiltyHands = new List<int>() { 11 };
            older.SparkRange = new Dictionary<int, int>() { { 40, 1 } };
            older.NetBigBlinds = 2;
            NoteDetails newer = Note("new text", 0, 1);
            newer.GuiltyHands = new List<int>() { -12 };
            newer.SparkRange = new Dictionary<int, int>() { { 40, 1 }, { 60, 1 } };
            newer.NetBigBlinds = -5;
            NoteDetails otherSize = Note("new text", 1, 1);
            otherSize.GameSize = GameSizes.FullRing;

            // Older and newer share definition and game size, so they merge; otherSize differs
            // only by FullRing and stays separate, which gives two notes.
            foreach (NoteDetails note in new[] { older, newer, otherSize })
                hero.AddNewTableNote("table", note, tp);

            List<NoteDetails> notes = hero.TableNotes["table"];
            Assert.Equal(2, notes.Count);
            // The merged note keeps the newer text. Its counts add up: 1+0 instances and 1+1
            // opportunities. Guilty hands join in the order they were added, spark buckets sum per
            // key (40 gives 1+1), and net big blinds come to 2 + -5 = -3.
            Assert.Equal("new text", notes[0].Text);
            Assert.Equal(new[] { 1, 2 }, new[] { notes[0].Instances, notes[0].Opportunities });
            Assert.Equal(new[] { 11, -12 }, notes[0].GuiltyHands);
            Assert.Equal(new[] { 2, 1 }, new[] { notes[0].SparkRange[40], notes[0].SparkRange[60] });
            Assert.Equal(-3m, notes[0].NetBigBlinds);
            // The stored older note is unchanged, so the merge builds a new note rather than
            // adding into the one already held.
            Assert.Equal(new[] { 1, 1 }, new[] { older.Opportunities, older.SparkRange[40] });
        }

        [Fact]
        public void CombineNoteListsMergesByDefinitionAndKeepsDifferentManualNotes()
        {
            NoteDetails mine = new NoteDetails() { Prefix = "M", Text = "tilts" };
            NoteDetails theirs = new NoteDetails() { Prefix = "M", Text = "slowplays" };
            List<NoteDetails> first = new List<NoteDetails>() { Note("a", 1, 1), mine };

            // Automatic notes match by definition, so "a" (1/1) and "b" (1/2) become one note with
            // the later text and 2/3. Manual notes match by text, so the second "tilts" is dropped
            // and "slowplays" is appended.
            List<NoteDetails> merged = NoteDetails.CombineNoteLists(first, new List<NoteDetails>() { Note("b", 1, 2), theirs, new NoteDetails() { Prefix = "M", Text = "tilts" } });

            Assert.Equal(new[] { "b", "tilts", "slowplays" }, merged.Select(n => n.Text));
            Assert.Equal(new[] { 2, 3 }, new[] { merged[0].Instances, merged[0].Opportunities });
            Assert.Equal(2, first.Count);
        }

        [Fact]
        public void IsFitToBeShownNeedsOccurrencesSuccessAndNoDeathMark()
        {
            NoteDetails note = Note("c-bets", 3, 5);
            note.MinimumOccurrences = 3;
            note.RequiredSuccessPercentage = 60;
            Assert.True(note.IsFitToBeShown());

            // Four fails even with five opportunities, so the minimum is checked against
            // instances, 3 here.
            note.MinimumOccurrences = 4;
            Assert.False(note.IsFitToBeShown());
            note.MinimumOccurrences = 3;
            note.RequiredSuccessPercentage = 61;
            Assert.False(note.IsFitToBeShown());
            note.RequiredSuccessPercentage = 60;
            note.IsMarkedForDeath = true;
            Assert.False(note.IsFitToBeShown());
        }

        [Fact]
        public void DeviationComparesWithTheDefinitionsOverallRateOnceThereAreEnoughOpportunities()
        {
            GlobalController.MinimumOpportunitiesForDeviation = 5;
            ReadDescription definition = new ReadDescription() { TotalInstances = 20, TotalOpportunities = 100 };
            NoteDetails often = new NoteDetails() { Definition = definition, Instances = 6, Opportunities = 10 };
            NoteDetails usual = new NoteDetails() { Definition = definition, Instances = 1, Opportunities = 5 };
            NoteDetails few = new NoteDetails() { Definition = definition, Instances = 4, Opportunities = 4 };

            // The definition rate is 20 of 100, or 20%. For often, 6 of 10 is 60%, a deviation of
            // 40 and critical. For usual, 1 of 5 is 20%, a deviation of 0. For few, 4
            // opportunities are under the minimum of 5, so it scores 0 despite being 100%.
            Assert.Equal(new[] { 40m, 0m, 0m }, new[] { often.Deviation, usual.Deviation, few.Deviation });
            Assert.Equal(new[] { true, false, false }, new[] { often.IsCritical, usual.IsCritical, few.IsCritical });
        }

        [Fact]
        public void DefaultMappingsHoldAWordForEveryNameTheFormatterLooksUp()
        {
            WordMappings mappings = WordMappings.LoadFromFile(Path.Combine(ModelBehindGate.NewFolder(), "defaultmappings.xml"));

            // Every member of these four enums needs an entry, and a failure message names the
            // enum and member that lacks one.
            foreach (Type names in new[] { typeof(PreflopActions), typeof(PostflopActions), typeof(ExactPositions), typeof(HandClassifications) })
                foreach (string name in Enum.GetNames(names))
                    Assert.True(mappings.Words.ContainsKey(name), names.Name + "." + name);
            Assert.Equal("Under the Gun", mappings.Words["UnderTheGun"]);
        }
    }
}
