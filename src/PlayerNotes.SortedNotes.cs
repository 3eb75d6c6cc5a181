/*
 * Sorts a player's notes for display using a four-part ordering picked from the priority-list
 * setting. The method reads that setting once and matches it against fixed strings that name the
 * four criteria (priority, relevance, opportunities, alphabetical) in some order. Each branch
 * joins the notes with GlobalController.OrderedPrefixes, keeps only notes whose IsFitToBeShown
 * check passes, and sorts them. The sort is always grouped by the prefix's order value first, and
 * the chosen criteria then break ties. A setting that matches no case returns the input list as it
 * is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RennoRio.Business;

namespace NoteCaddy.Business
{
  public partial class PlayerNotes
  {
    #region Methods="Private"

    /// <summary>
    /// Builds a new filtered and sorted list when the setting matches one of the 24 cases. The 24
    /// cases cover every order of the four criteria, and each branch's orderby follows its own
    /// label. In every branch, priority sorts descending, relevance sorts on the negated absolute
    /// Deviation, and opportunities and text sort ascending. Because LINQ ordering is stable, notes
    /// equal on all keys keep the order they came in.
    /// </summary>
    private List<NoteDetails> GetSortedNotes(List<NoteDetails> notes)
    {
      // The match is an exact, case-sensitive string comparison. A value with other casing, extra
      // spaces, another separator or fewer than four names reaches no case and falls through to
      // the unsorted return at the end.
      switch (model.Settings.PriorityList.ToString<string>())
      {
        // Priority comes first here, then relevance, opportunities and text. For example, two
        // notes in the same prefix group with NotePriority 5 and 3 put the 5 first. Only when
        // priorities are equal does relevance decide the order.
        case "priority;relevance;opportunities;alphabetical":
          // The inner join drops any note whose Prefix has no matching Key in OrderedPrefixes,
          // even if it is fit to be shown. It also yields a note once for each matching entry.
          // Sorting on g.Value first keeps prefix groups together in that table's order, whatever
          // criteria the setting names.
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Definition.NotePriority descending, -Math.Abs(n.Deviation), n.Opportunities, n.Text
                                       select n);
        // This case differs from the previous one only in its last two keys, so text is compared
        // before opportunities.
        case "priority;relevance;alphabetical;opportunities":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Definition.NotePriority descending, -Math.Abs(n.Deviation), n.Text, n.Opportunities
                                       select n);
        // Fewer opportunities rank ahead once priority ties. Relevance only decides between notes
        // with equal priority, opportunities and text.
        case "priority;opportunities;alphabetical;relevance":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Definition.NotePriority descending, n.Opportunities, n.Text, -Math.Abs(n.Deviation)
                                       select n);
        case "priority;opportunities;relevance;alphabetical":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Definition.NotePriority descending, n.Opportunities, -Math.Abs(n.Deviation), n.Text
                                       select n);
        // Text uses the default string comparer, so for notes with the same priority the
        // alphabetical step follows the current culture's collation rather than raw character
        // codes.
        case "priority;alphabetical;opportunities;relevance":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Definition.NotePriority descending, n.Text, n.Opportunities, -Math.Abs(n.Deviation)
                                       select n);
        case "priority;alphabetical;relevance;opportunities":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Definition.NotePriority descending, n.Text, -Math.Abs(n.Deviation), n.Opportunities
                                       select n);
        // Relevance comes before priority here. A note with Deviation 4 and priority 1 outranks
        // one with Deviation 1 and priority 9 in the same prefix group.
        case "relevance;priority;alphabetical;opportunities":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, -Math.Abs(n.Deviation), n.Definition.NotePriority descending, n.Text, n.Opportunities
                                       select n);
        case "relevance;priority;opportunities;alphabetical":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, -Math.Abs(n.Deviation), n.Definition.NotePriority descending, n.Opportunities, n.Text
                                       select n);
        // Priority is compared only after relevance and opportunity count are both equal.
        case "relevance;opportunities;priority;alphabetical":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, -Math.Abs(n.Deviation), n.Opportunities, n.Definition.NotePriority descending, n.Text
                                       select n);
        case "relevance;opportunities;alphabetical;priority":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, -Math.Abs(n.Deviation), n.Opportunities, n.Text, n.Definition.NotePriority descending
                                       select n);
        case "relevance;alphabetical;priority;opportunities":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, -Math.Abs(n.Deviation), n.Text, n.Definition.NotePriority descending, n.Opportunities
                                       select n);
        case "relevance;alphabetical;opportunities;priority":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, -Math.Abs(n.Deviation), n.Text, n.Opportunities, n.Definition.NotePriority descending
                                       select n);
        // Opportunities lead within each prefix group. A note with 2 opportunities precedes one
        // with 10, whatever their priorities.
        case "opportunities;priority;alphabetical;relevance":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Opportunities, n.Definition.NotePriority descending, n.Text, -Math.Abs(n.Deviation)
                                       select n);
        case "opportunities;priority;relevance;alphabetical":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Opportunities, n.Definition.NotePriority descending, -Math.Abs(n.Deviation), n.Text
                                       select n);
        // Priority is the last tiebreaker here. It only orders notes that already match on
        // opportunities, text and absolute deviation.
        case "opportunities;alphabetical;relevance;priority":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Opportunities, n.Text, -Math.Abs(n.Deviation), n.Definition.NotePriority descending
                                       select n);
        case "opportunities;alphabetical;priority;relevance":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Opportunities, n.Text, n.Definition.NotePriority descending, -Math.Abs(n.Deviation)
                                       select n);
        case "opportunities;relevance;priority;alphabetical":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Opportunities, -Math.Abs(n.Deviation), n.Definition.NotePriority descending, n.Text
                                       select n);
        case "opportunities;relevance;alphabetical;priority":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Opportunities, -Math.Abs(n.Deviation), n.Text, n.Definition.NotePriority descending
                                       select n);
        // With text first, only notes with identical Text within a prefix group are ordered by the
        // remaining criteria.
        case "alphabetical;opportunities;priority;relevance":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Text, n.Opportunities, n.Definition.NotePriority descending, -Math.Abs(n.Deviation)
                                       select n);
        case "alphabetical;opportunities;relevance;priority":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Text, n.Opportunities, -Math.Abs(n.Deviation), n.Definition.NotePriority descending
                                       select n);
        case "alphabetical;priority;opportunities;relevance":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Text, n.Definition.NotePriority descending, n.Opportunities, -Math.Abs(n.Deviation)
                                       select n);
        case "alphabetical;priority;relevance;opportunities":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Text, n.Definition.NotePriority descending, -Math.Abs(n.Deviation), n.Opportunities
                                       select n);
        // Priority comes last, after text, absolute deviation and opportunity count.
        case "alphabetical;relevance;opportunities;priority":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Text, -Math.Abs(n.Deviation), n.Opportunities, n.Definition.NotePriority descending
                                       select n);
        // The last case. It puts relevance before priority and ends with opportunities.
        case "alphabetical;relevance;priority;opportunities":
          return new List<NoteDetails>(from n in notes
                                       join g in GlobalController.OrderedPrefixes on n.Prefix equals g.Key
                                       where n.IsFitToBeShown()
                                       orderby g.Value, n.Text, -Math.Abs(n.Deviation), n.Definition.NotePriority descending, n.Opportunities
                                       select n);
      }

      // The fallback returns the same list instance the caller passed in, with no join, no
      // IsFitToBeShown filter and no reordering. A caller that changes the result also changes its
      // own input, and notes unfit to be shown or with unknown prefixes stay in the list.
      return notes;
    }

    #endregion
  }
}
