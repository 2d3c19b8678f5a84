/*
 * Drives the text-memo flow of the app through a fake phone host and checks three things: what the
 * screen shows, the rows in the list, and what is stored in the database. Each test taps, types
 * and answers dialogs through phone.Host, then reads the result from phone.Screen, phone.Rows,
 * phone.Stored or phone.Output. Dialog answers are queued with Answer before the tap that raises
 * the dialog.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Phone.Shell;
using Xunit;

namespace CloudNotes.Tests
{
    public class TextMemoTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own Phone and store,
        /// and Dispose releases it afterwards.
        /// </summary>
        readonly Phone phone = new Phone();

        public void Dispose() { phone.Dispose(); }

        /// <summary>
        /// Opens the text page, types the text and saves it, which returns to the main list.
        /// </summary>
        void AddText(string text)
        {
            phone.Host.Tap("text");
            phone.Host.Type("TextBox", text);
            phone.Host.Tap("保存");
        }

        [Fact]
        public void FirstStartMakesTheDatabaseAndShowsTheMainPage()
        {
            // The database file must already exist on first start, before anything has been saved.
            Assert.True(File.Exists(Path.Combine(phone.Store, "db.sdf")));
            var screen = phone.Screen;
            Assert.Contains("# CLOUD NOTES", screen);
            Assert.Contains("## my baby's mind read", screen);
            Assert.Contains("my baby's moment", screen);
            Assert.Contains("(upload)", screen);
            Assert.Contains("app bar: [camr] [lib] [text] [voice] | menu: exit", screen);
            Assert.Empty(phone.Rows);
        }

        [Fact]
        public void NewTextMemoIsSavedOnTopAndSurvivesARestart()
        {
            AddText("first");
            AddText("second");
            Assert.Contains("/MainPage.xaml", phone.Screen);
            // Row 0 holds the newest memo, so the second save sits above the first.
            Assert.StartsWith("0. <image /Icons/notepad_icon_60x60.png> | second | ", phone.Rows[0]);
            phone.Start();
            // After Start the rows are read again, and the newest-first order must still hold.
            Assert.Equal(2, phone.Rows.Length);
            Assert.Contains("| second |", phone.Rows[0]);
            Assert.Contains("| first |", phone.Rows[1]);
        }

        [Theory]
        [InlineData("ok", 1)]
        [InlineData("cancel", 0)]
        public void BackAfterTypingAsksWhetherToSave(string answer, int saved)
        {
            phone.Host.Tap("text");
            phone.Host.Type("TextBox", "draft");
            // The answer is queued before the back tap because the confirmation dialog appears
            // during that tap.
            phone.Host.Answer(answer);
            phone.Host.Tap("gobackIconButton");
            Assert.Contains("是否要保存修改的内容？", phone.Output.ToString());
            Assert.Equal(saved, phone.Rows.Length);
            // Cancel must leave both the list and the database untouched, not only the screen.
            Assert.Equal(saved, phone.Stored.Length);
        }

        [Fact]
        public void EditingAMemoChangesTheListAndTheDatabase()
        {
            AddText("old");
            phone.Host.Select("allToDoItemsListBox", 0);
            Assert.Contains("[TextBox: old]", phone.Screen);
            phone.Host.Type("TextBox", "new");
            phone.Host.Tap("保存");
            Assert.Contains("| new |", phone.Rows[0]);
            phone.Start();
            // Single proves the edit replaced the stored row instead of adding a second one.
            Assert.Equal("new", phone.Stored.Single().content);
            Assert.Contains("| new |", phone.Rows[0]);
        }

        [Theory]
        [InlineData("ok", 0)]
        [InlineData("cancel", 1)]
        public void DeleteAsksAndRemovesOnlyOnOk(string answer, int left)
        {
            AddText("memo");
            phone.Host.Select("allToDoItemsListBox", 0);
            phone.Host.Answer(answer);
            phone.Host.Tap("删除");
            Assert.Contains("/MainPage.xaml", phone.Screen);
            Assert.Equal(left, phone.Rows.Length);
            Assert.Equal(left, phone.Stored.Length);
        }

        [Fact]
        public void DeletingANewMemoStoresNothing()
        {
            phone.Host.Tap("text");
            phone.Host.Type("TextBox", "never saved");
            phone.Host.Answer("ok");
            // A memo that was never saved is discarded on delete and writes nothing.
            phone.Host.Tap("删除");
            Assert.Empty(phone.Rows);
            Assert.Empty(phone.Stored);
        }

        [Fact]
        public void TappingTheListWithNoRowSelectedDoesNothing()
        {
            AddText("memo");
            // A tap with no selected row must leave the main page open and the app running.
            phone.Host.Tap("allToDoItemsListBox");
            Assert.Contains("=== /MainPage.xaml ===", phone.Screen);
            Assert.False(phone.Host.Closed);
        }

        [Fact]
        public void ExitFromTheMenuClosesTheAppThroughTheUnhandledGoBack()
        {
            phone.Host.Tap("exit");
            Assert.True(phone.Host.Closed);
            // Exit is expected to close the app through an InvalidOperationException, which the
            // host reports in Output.
            Assert.Contains("app closed: InvalidOperationException", phone.Output.ToString());
        }

        [Fact]
        public void BackOnTheMainPageClosesTheAppWithClosing()
        {
            bool closing = false;
            // The handler is attached before Back so that the Closing event raised during that
            // call is caught.
            PhoneApplicationService.Current.Closing += (s, e) => closing = true;
            phone.Host.Back();
            Assert.True(phone.Host.Closed);
            Assert.True(closing);
        }
    }
}
