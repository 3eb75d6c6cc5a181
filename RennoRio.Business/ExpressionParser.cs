using System;

namespace RennoRio.Business
{
    /// <summary>
    /// Reads arithmetic and comparison expressions of composite definitions.
    /// </summary>
    public class ExpressionParser
    {
        public double Parse(string expression, System.Collections.Hashtable variables)
        {
            throw new NotImplementedException("issue 8: composite notes");
        }
    }
}
