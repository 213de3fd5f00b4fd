/*
 * Checks the four-byte length-prefix helpers: framing an array, reading its length back and
 * parsing an integer from exactly four bytes, most significant byte first.
 */
using System;
using FiddlerOrchestra.Utilities;
using Xunit;

namespace FiddlerOrchestra.Utilities.Tests
{
    public class ArrayUtilitiesTests
    {
        [Fact]
        public void PrependedArrayGivesBackItsLengthAndBytes()
        {
            var array = new byte[] { 1, 2, 3, 4, 5 };

            byte[] framed = array.PrependWithArrayLength();

            Assert.Equal(new byte[] { 0, 0, 0, 5 }, framed[..4]);
            Assert.Equal(5, framed.ExtractInteger(0));
            Assert.Equal(array, framed[4..]);
        }

        [Fact]
        public void GetIntegerRejectsAnArrayOfTheWrongLength()
        {
            Assert.Throws<ArgumentException>(() => ArrayUtilities.GetInteger(new byte[3]));
            // With the most significant byte first, 0, 0, 1, 2 gives 1 × 256 + 2 = 258.
            Assert.Equal(258, ArrayUtilities.GetInteger(new byte[] { 0, 0, 1, 2 }));
        }
    }
}
