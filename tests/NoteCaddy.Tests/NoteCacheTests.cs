using System;
using System.Collections;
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
}
