/*
 * Checks how a BabyMemo turns its type, content and time into the two lines of a list row. It also
 * checks that reloading the view model's collections from the database keeps the very memo objects
 * the pages already hold. The second test drives the app through a Phone, so it starts on an empty
 * store.
 */
using System;
using System.Linq;
using Xunit;

namespace CloudNotes.Tests
{
    public class BabyMemoTests
    {
        static readonly DateTime Time = new DateTime(2012, 3, 5, 14, 7, 0);

        /// <summary>
        /// Type "i" (photo) and "s" (sound) fall back to the short time when content is null or
        /// empty, so 2012-03-05 14:07 shows as "03-05 14:07". A type outside i, s and t gives an
        /// empty line whatever its content. LineTwo is always the full time.
        /// </summary>
        [Theory]
        [InlineData("i", null, "03-05 14:07")]
        [InlineData("i", "", "03-05 14:07")]
        [InlineData("i", "smile", "smile")]
        [InlineData("s", null, "03-05 14:07")]
        [InlineData("s", "song", "song")]
        [InlineData("t", "words", "words")]
        [InlineData("x", "other", "")]
        public void LineOneShowsContentOrTheShortTime(string type, string content, string expected)
        {
            var memo = new BabyMemo { memotype = type, content = content, memotime = Time };
            Assert.Equal(expected, memo.LineOne);
            Assert.Equal("2012-03-05 14:07", memo.memotime_string);
            Assert.Equal(memo.memotime_string, memo.LineTwo);
        }

        [Fact]
        public void ReloadingGivesBackTheMemosThePagesHold()
        {
            using (var phone = new Phone())
            {
                phone.Host.Tap("text");
                phone.Host.Type("TextBox", "held");
                phone.Host.Tap("保存");
                // Assert.Same proves the reload hands back the same instance rather than an equal
                // copy. The nonzero ID shows that saving gave the memo its database key.
                var held = App.ViewModel.AllBabyMemos.Single();
                App.ViewModel.LoadCollectionsFromDatabase();
                Assert.Same(held, App.ViewModel.AllBabyMemos.Single());
                Assert.NotEqual(0, held.ID);
            }
        }
    }
}
