/*
 * Builds the ordered list of player notes for display, using a user setting that names four sort
 * keys in order of precedence. The setting string is matched against every permutation of the
 * keys. Each case runs the same pipeline: an inner join against GlobalController.OrderedPrefixes
 * on the note prefix, a filter through IsFitToBeShown, and then the four keys applied as a primary
 * sort and three tie-breakers. Priority and relevance always sort descending, while opportunities
 * and alphabetical always sort ascending, whatever their position. A setting that matches no case
 * returns the input list untouched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RennoRio.Business;

namespace NoteCaddy.Business
{
    /// <summary> This class provides logic for the player notes </summary>
    public partial class PlayerNotes
    {
        /// <summary>
        /// Returns a list of notes in the appropriate order
        /// </summary>
        /// <param name="notes">The player notes list</param>
        /// <returns>A reshuffled list of player notes</returns>
        private List<NoteDetails> GetTruncSortedNotes(List<NoteDetails> notes)
        {
            // The setting is reduced to a single string. It must equal one of the case labels
            // exactly, with the same lower case, semicolons and no spaces. Any other spelling
            // skips every branch and reaches the unsorted fallback at the end.
            var noteSortOrderSetting = model.Settings.PriorityList.ToString<string>();

            // The 24 case labels are all 4! orderings of priority, relevance, opportunities and
            // alphabetical. Each branch differs only in the order of its OrderBy/ThenBy calls, so
            // a change to filtering or joining must be repeated in every branch.
            switch (noteSortOrderSetting)
            {
                // Shared pipeline: the join is an inner join, so a note whose Prefix matches no
                // Key in OrderedPrefixes is dropped. A note matching several elements would appear
                // once per match. The joined element g only filters and is never used in sorting.
                // The sort keys have these meanings: priority is Definition.NotePriority, highest
                // first. Relevance is the absolute Deviation, largest first, so -3 ranks above 2.
                // Opportunities sort fewest first, so 5 precedes 12. Alphabetical is Text under
                // the default string comparer.
                case "priority;relevance;opportunities;alphabetical":
                    // The new List materializes the query, so the join, filter and sort run once,
                    // here. The caller receives a fresh list rather than a deferred query over the
                    // input.
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => a.n.Definition.NotePriority)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Opportunities)
                        .ThenBy(a => a.n.Text)
                        .Select(a => a.n));
                // Same as the first case, except that Text outranks Opportunities. Two notes with
                // equal priority and |Deviation| are now ordered by name before their opportunity
                // counts are compared.
                case "priority;relevance;alphabetical;opportunities":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => a.n.Definition.NotePriority)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Text)
                        .ThenBy(a => a.n.Opportunities)
                        .Select(a => a.n));
                // Opportunities now break priority ties before relevance. Take two priority-equal
                // notes, one with 3 opportunities and |Deviation| 1 and one with 8 opportunities
                // and |Deviation| 9. The note with 3 opportunities comes first.
                case "priority;opportunities;alphabetical;relevance":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .Select(a => a.n));
                // Priority, then fewest opportunities, then largest |Deviation|, and Text decides
                // only the remaining ties.
                case "priority;opportunities;relevance;alphabetical":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Text)
                        .Select(a => a.n));
                // Within one priority level, notes are listed by name. Opportunities and then
                // relevance decide only between notes with identical Text.
                case "priority;alphabetical;opportunities;relevance":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Text)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .Select(a => a.n));
                // Like the previous case, but identical-Text notes compare |Deviation| before
                // Opportunities.
                case "priority;alphabetical;relevance;opportunities":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Opportunities)
                        .Select(a => a.n));
                // Relevance leads in this and the next five cases. A note with Deviation -7
                // outranks a note with Deviation 4 even when the latter has a higher NotePriority.
                case "relevance;priority;alphabetical;opportunities":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Text)
                        .ThenBy(a => a.n.Opportunities)
                        .Select(a => a.n));
                // Relevance, then priority, then fewest opportunities, with Text last.
                case "relevance;priority;opportunities;alphabetical":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenBy(a => a.n.Text)
                        .Select(a => a.n));
                // Within equal |Deviation|, fewer opportunities win before priority is compared.
                case "relevance;opportunities;priority;alphabetical":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Text)
                        .Select(a => a.n));
                // Priority is the last tie-breaker here. It decides only between notes equal in
                // |Deviation|, Opportunities and Text.
                case "relevance;opportunities;alphabetical;priority":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Opportunities)
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .Select(a => a.n));
                // Within equal |Deviation|, notes are ordered by name, and then by priority and
                // opportunities for identical names.
                case "relevance;alphabetical;priority;opportunities":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Opportunities)
                        .Select(a => a.n));
                // Relevance, then Text, then opportunities, with priority last.
                case "relevance;alphabetical;opportunities;priority":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Text)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .Select(a => a.n));
                // Opportunities lead in this and the next five cases, fewest first. A note with 2
                // opportunities precedes one with 10 regardless of priority or deviation.
                case "opportunities;priority;alphabetical;relevance":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Opportunities)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .Select(a => a.n));
                // Fewest opportunities, then highest priority, then largest |Deviation|, then
                // Text.
                case "opportunities;priority;relevance;alphabetical":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Opportunities)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Text)
                        .Select(a => a.n));
                // After opportunities and name, ties go to the larger |Deviation| and only then to
                // priority.
                case "opportunities;alphabetical;relevance;priority":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Opportunities)
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .Select(a => a.n));
                // After opportunities and name, priority is compared before |Deviation|.
                case "opportunities;alphabetical;priority;relevance":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Opportunities)
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .Select(a => a.n));
                // Fewest opportunities, then largest |Deviation|, then priority, with Text last.
                case "opportunities;relevance;priority;alphabetical":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Opportunities)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Text)
                        .Select(a => a.n));
                // Fewest opportunities, then largest |Deviation|, then Text, with priority
                // deciding only exact ties on all three.
                case "opportunities;relevance;alphabetical;priority":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Opportunities)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Text)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .Select(a => a.n));
                // Text leads in this and the next five cases, so the list reads in name order. The
                // other three keys matter only between notes whose Text compares equal.
                case "alphabetical;opportunities;priority;relevance":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Text)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .Select(a => a.n));
                // For equal Text, fewer opportunities come first, then larger |Deviation|, then
                // higher priority.
                case "alphabetical;opportunities;relevance;priority":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Text)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .Select(a => a.n));
                // For equal Text, higher priority comes first, then fewer opportunities, then
                // larger |Deviation|.
                case "alphabetical;priority;opportunities;relevance":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Text)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .Select(a => a.n));
                // For equal Text, higher priority comes first, then larger |Deviation|, then fewer
                // opportunities.
                case "alphabetical;priority;relevance;opportunities":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Text)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Opportunities)
                        .Select(a => a.n));
                // For equal Text, larger |Deviation| comes first, then fewer opportunities, then
                // higher priority.
                case "alphabetical;relevance;opportunities;priority":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Text)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenBy(a => a.n.Opportunities)
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .Select(a => a.n));
                // For equal Text, larger |Deviation| comes first, then higher priority, then fewer
                // opportunities. This is the final permutation. Because LINQ ordering is stable,
                // notes tied on all four keys keep the join order, which follows their order in
                // the input list.
                case "alphabetical;relevance;priority;opportunities":
                    return new List<NoteDetails>(notes.Join(GlobalController.OrderedPrefixes, n => n.Prefix, g => g.Key, (n, g) => new { n, g })
                        .Where(a => a.n.IsFitToBeShown())
                        .OrderBy(a => a.n.Text)
                        .ThenByDescending(a => Math.Abs(a.n.Deviation))
                        .ThenByDescending(a => a.n.Definition.NotePriority)
                        .ThenBy(a => a.n.Opportunities)
                        .Select(a => a.n));
            }

            // Reached only when the setting matches none of the 24 labels. The same list instance
            // comes back with no prefix join, no IsFitToBeShown filter and no sorting. A caller
            // that modifies the result therefore modifies the input list.
            return notes;
        }
    }
}
