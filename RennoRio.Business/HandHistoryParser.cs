using System;
using System.Collections.Generic;

namespace RennoRio.Business
{
    /// <summary>
    /// Turns PokerStars-style hand-history text into Hand objects.
    /// </summary>
    public static class HandHistoryParser
    {
        /// <summary>
        /// One hand; its Text is the given text. Throws FormatException for text that is not a
        /// hand history.
        /// </summary>
        public static Hand Parse(string text)
        {
            throw new NotImplementedException("issue 4: hand histories");
        }

        /// <summary>
        /// Every hand in a hand-history file's text (hands are separated by blank lines).
        /// </summary>
        public static List<Hand> ParseAll(string text)
        {
            throw new NotImplementedException("issue 4: hand histories");
        }
    }
}
