using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.Json;

namespace ZalviRen.Tests.Utils
{
    public class ComparisonTests
    {
        [Fact]
        public void KeyBasedComparer_TakesItemsWithoutAKey_AsOneItem()
        {
            var comparer = new KeyBasedEqualityComparer<string, string>(s => s.Length > 1 ? s.Substring(1) : null);

            var distinct = new[] { "a", "xy", "b", "zy", "c" }.Distinct(comparer).ToList();

            Assert.Equal(new[] { "a", "xy" }, distinct);
        }

        [Fact]
        public void JsonNumbers_SortByValue()
        {
            var numbers = new List<JsonNumber> { 10, 9, -1, -2, 2.5 };

            numbers.Sort();

            Assert.Equal(new[] { "-2", "-1", "2.5", "9", "10" }, numbers.Select(n => n.ToString()));
            Assert.True(new JsonNumber(10).CompareTo(9) > 0);
        }
    }
}
