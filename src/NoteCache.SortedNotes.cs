/*
 * Orders a player's notes for display according to the priority list chosen in settings. Every
 * ordering first groups notes by the rank their prefix has in GlobalController.OrderedPrefixes. It
 * then applies the four criteria, priority, relevance, opportunities and alphabetical, in the
 * chosen sequence. Only notes that pass IsFitToBeShown and whose prefix is listed in
 * OrderedPrefixes come back, except when the setting matches no known order; the input list is
 * then returned as it is.
 */
namespace NoteCaddy.Business
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using RennoRio.Business;

    #endregion

    public partial class NoteCache
    {
        /// <summary>
        /// The cases are the 24 orders of the four criteria, and all share one mapping: priority is
        /// NotePriority descending, relevance is the size of Deviation descending, opportunities is
        /// Opportunities ascending, and alphabetical is Text ascending. LINQ ordering is stable, so
        /// notes tied on every key keep their incoming order. Each case builds a new list; the
        /// default case hands back the same list object, so changes to that result also change the
        /// input.
        /// </summary>
        private List<NoteDetails> GetSortedNotes(List<NoteDetails> notes)
        {
            // The settings value must equal a case label exactly, that is, the four criterion
            // names joined by semicolons; any difference in spelling, spacing or letter case falls
            // through to default.
            switch (model.Settings.PriorityList.ToString<string>())
            {
                // The join is an inner join: a note whose Prefix has no entry in OrderedPrefixes
                // is dropped. The prefix rank g.Value always sorts first, so notes stay grouped by
                // prefix rank. Within a rank this case uses priority, then relevance, then fewest
                // opportunities, then text.
                case "priority;relevance;opportunities;alphabetical":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Definition.NotePriority descending,
                            -Math.Abs(n.Deviation) ascending, n.Opportunities ascending, n.Text ascending
                            select n);
                // Priority, relevance, then text before opportunities. -Math.Abs(n.Deviation)
                // ascending puts the largest deviation first: deviations -12 and 5 give keys -12
                // and -5, so the -12 note comes first.
                case "priority;relevance;alphabetical;opportunities":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Definition.NotePriority descending,
                            -Math.Abs(n.Deviation) ascending, n.Text ascending, n.Opportunities ascending
                            select n);
                // Priority, then fewest opportunities, so among equal priorities a note with 30
                // opportunities comes before one with 200; then text, with relevance last.
                case "priority;opportunities;alphabetical;relevance":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Definition.NotePriority descending, n.Opportunities ascending,
                            n.Text ascending, -Math.Abs(n.Deviation) ascending
                            select n);
                // Priority, opportunities, relevance, then text.
                case "priority;opportunities;relevance;alphabetical":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Definition.NotePriority descending, n.Opportunities ascending,
                            -Math.Abs(n.Deviation) ascending, n.Text ascending
                            select n);
                // Priority, then text, opportunities and relevance. Text compares with the default
                // string comparer, which follows the current culture; GetPlayerNotes sets en-US
                // before sorting.
                case "priority;alphabetical;opportunities;relevance":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Definition.NotePriority descending, n.Text ascending,
                            n.Opportunities ascending, -Math.Abs(n.Deviation) ascending
                            select n);
                // Priority, text, relevance, then opportunities.
                case "priority;alphabetical;relevance;opportunities":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Definition.NotePriority descending, n.Text ascending,
                            -Math.Abs(n.Deviation) ascending, n.Opportunities ascending
                            select n);
                // Relevance comes first after prefix rank, then priority, text and opportunities.
                case "relevance;priority;alphabetical;opportunities":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, -Math.Abs(n.Deviation) ascending,
                            n.Definition.NotePriority descending, n.Text ascending, n.Opportunities ascending
                            select n);
                // Relevance, priority, opportunities, then text.
                case "relevance;priority;opportunities;alphabetical":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, -Math.Abs(n.Deviation) ascending,
                            n.Definition.NotePriority descending, n.Opportunities ascending, n.Text ascending
                            select n);
                // Relevance, opportunities, priority, then text.
                case "relevance;opportunities;priority;alphabetical":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, -Math.Abs(n.Deviation) ascending, n.Opportunities ascending,
                            n.Definition.NotePriority descending, n.Text ascending
                            select n);
                // Relevance, opportunities, text, with priority deciding only among notes equal on
                // all the others.
                case "relevance;opportunities;alphabetical;priority":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, -Math.Abs(n.Deviation) ascending, n.Opportunities ascending,
                            n.Text ascending, n.Definition.NotePriority descending
                            select n);
                // Relevance, text, priority, then opportunities.
                case "relevance;alphabetical;priority;opportunities":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, -Math.Abs(n.Deviation) ascending, n.Text ascending,
                            n.Definition.NotePriority descending, n.Opportunities ascending
                            select n);
                // Relevance, text, opportunities, then priority.
                case "relevance;alphabetical;opportunities;priority":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, -Math.Abs(n.Deviation) ascending, n.Text ascending,
                            n.Opportunities ascending, n.Definition.NotePriority descending
                            select n);
                // Opportunities come first after prefix rank, so the notes with the fewest
                // opportunities head each prefix group; then priority, text and relevance.
                case "opportunities;priority;alphabetical;relevance":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Opportunities ascending, n.Definition.NotePriority descending,
                            n.Text ascending, -Math.Abs(n.Deviation) ascending
                            select n);
                // Opportunities, priority, relevance, then text.
                case "opportunities;priority;relevance;alphabetical":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Opportunities ascending,
                            n.Definition.NotePriority descending, -Math.Abs(n.Deviation) ascending,
                            n.Text ascending
                            select n);
                // Opportunities, text, relevance, then priority.
                case "opportunities;alphabetical;relevance;priority":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Opportunities ascending, n.Text ascending,
                            -Math.Abs(n.Deviation) ascending, n.Definition.NotePriority descending
                            select n);
                // Opportunities, text, priority, then relevance.
                case "opportunities;alphabetical;priority;relevance":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Opportunities ascending, n.Text ascending,
                            n.Definition.NotePriority descending, -Math.Abs(n.Deviation) ascending
                            select n);
                // Opportunities, relevance, priority, then text.
                case "opportunities;relevance;priority;alphabetical":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Opportunities ascending, -Math.Abs(n.Deviation) ascending,
                            n.Definition.NotePriority descending, n.Text ascending
                            select n);
                // Opportunities, relevance, text, then priority.
                case "opportunities;relevance;alphabetical;priority":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Opportunities ascending, -Math.Abs(n.Deviation) ascending,
                            n.Text ascending, n.Definition.NotePriority descending
                            select n);
                // Text comes first after prefix rank, so the later keys only reorder notes with
                // identical text; then opportunities, priority and relevance.
                case "alphabetical;opportunities;priority;relevance":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Text ascending, n.Opportunities ascending,
                            n.Definition.NotePriority descending, -Math.Abs(n.Deviation) ascending
                            select n);
                // Text, opportunities, relevance, then priority.
                case "alphabetical;opportunities;relevance;priority":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Text ascending, n.Opportunities ascending,
                            -Math.Abs(n.Deviation) ascending, n.Definition.NotePriority descending
                            select n);
                // Text, priority, opportunities, then relevance.
                case "alphabetical;priority;opportunities;relevance":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Text ascending, n.Definition.NotePriority descending,
                            n.Opportunities ascending, -Math.Abs(n.Deviation) ascending
                            select n);
                // Text, priority, relevance, then opportunities.
                case "alphabetical;priority;relevance;opportunities":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Text ascending, n.Definition.NotePriority descending,
                            -Math.Abs(n.Deviation) ascending, n.Opportunities ascending
                            select n);
                // Text, relevance, opportunities, then priority.
                case "alphabetical;relevance;opportunities;priority":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Text ascending, -Math.Abs(n.Deviation) ascending,
                            n.Opportunities ascending, n.Definition.NotePriority descending
                            select n);
                // Text, relevance, priority, then opportunities.
                case "alphabetical;relevance;priority;opportunities":
                    return
                        new List<NoteDetails>(
                            from n in notes
                            join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                            where n.IsFitToBeShown() == true
                            orderby g.Value ascending, n.Text ascending, -Math.Abs(n.Deviation) ascending,
                            n.Definition.NotePriority descending, n.Opportunities ascending
                            select n);
                // An unmatched setting skips both sorting and filtering: notes that fail
                // IsFitToBeShown or have an unlisted prefix are kept, in their incoming order.
                default:
                    return notes;
            }
        }
    }
}
