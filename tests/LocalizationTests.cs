/*
 * Checks that default(LK) is LK.Unknown, and that each LK value parses back from the name ToString
 * gives it.
 */
using System;
using AI.Localization;
using Xunit;

namespace Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void UnknownIsDefaultAndEveryKeyParsesByItsName()
        {
            Assert.Equal(LK.Unknown, default(LK));

            foreach (LK key in Enum.GetValues<LK>())
            {
                Assert.Equal(key, Enum.Parse<LK>(key.ToString()));
            }
        }
    }
}
