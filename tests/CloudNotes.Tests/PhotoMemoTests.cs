/*
 * Checks photo memos end to end. A generated JPEG is handed to the phone's picker, a button is
 * tapped to take it, and the tests then look at the stored files, the thumbnail, the drawn rows,
 * the database and the viewer page's pan, zoom, text and delete actions. Each test gets its own
 * Phone, disposed afterwards.
 */
using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace CloudNotes.Tests
{
    public class PhotoMemoTests : IDisposable
    {
        readonly Phone phone = new Phone();

        public void Dispose() { phone.Dispose(); }

        /// <summary>
        /// The path is queued as the picker's answer before the tap that opens the picker. The
        /// newest memo is first in AllBabyMemos.
        /// </summary>
        BabyMemo TakePhoto(string button = "camr")
        {
            var photo = phone.Photo(1600, 1200);
            phone.Host.Answer(photo);
            phone.Host.Tap(button);
            return App.ViewModel.AllBabyMemos.First();
        }

        [Fact]
        public void CameraStoresTheBigPictureAndA200PixelThumbnail()
        {
            var memo = TakePhoto();
            Assert.Equal("i", memo.memotype);
            var big = Path.Combine(phone.Store, memo.bigpic.Replace('\\', '/'));
            Assert.Equal(File.ReadAllBytes(Path.Combine(phone.Folder, "1600x1200.jpg")), File.ReadAllBytes(big));
            using (var small = SKBitmap.Decode(Path.Combine(phone.Store, memo.smallpic.Replace('\\', '/'))))
            {
                Assert.Equal(200, small.Width);
                // 1600x1200 scaled to 200 wide gives 1200 × 200 / 1600 = 150 high.
                Assert.Equal(150, small.Height);
            }
            // With no content, the row's first line is the short time and its second is the full
            // time.
            Assert.Equal("0. <image 200x150> | " + memo.memotime.ToString("MM-dd HH:mm") + " | " + memo.memotime_string, phone.Rows[0]);
            Assert.Equal("i", phone.Stored.Single().memotype);
        }

        [Fact]
        public void AlbumStoresThePhotoTooAndActivationLoadsTheServicesOnce()
        {
            TakePhoto("lib");
            // An empty answer means the picker gives nothing back, so the second tap must add
            // neither a memo nor a file.
            phone.Host.Answer("");
            phone.Host.Tap("camr");
            Assert.Single(phone.Stored);
            Assert.Single(Directory.GetFiles(Path.Combine(phone.Store, "bigpic")));
            var screen = phone.Screen;
            Assert.Contains("0. SkyDrive | 微软云盘", screen);
            Assert.Contains("1. 微盘 | 新浪微盘", screen);
            // Activating the page twice must not list the services twice; no row "2. " means the
            // two services were loaded once.
            Assert.DoesNotContain("2. ", screen);
        }

        [Fact]
        public void ViewerShowsThePhotoAndMovesZoomsAndResetsIt()
        {
            TakePhoto();
            phone.Host.Select("allToDoItemsListBox", 0);
            Assert.Contains("<image 1600x1200 translate 0,0 scale 1,1 center 0,0>", phone.Screen);
            phone.Host.Drag("ImgPanel", 30, -10);
            phone.Host.Pinch("ImgPanel", 100, 200, 300, 400, 1.5);
            phone.Host.Pinch("ImgPanel", 0, 0, 100, 100, 2);
            // The drag sets translate to 30,-10. The zooms multiply, 1.5 × 2 = 3, and the center
            // is the midpoint of the last pinch, (0+100)/2 = 50.
            Assert.Contains("<image 1600x1200 translate 30,-10 scale 3,3 center 50,50>", phone.Screen);
            phone.Host.Tap("ImgPanel");
            // A tap resets translate and scale but leaves the center where the last pinch put it.
            Assert.Contains("<image 1600x1200 translate 0,0 scale 1,1 center 50,50>", phone.Screen);
        }

        [Fact]
        public void TextFromTheViewerBecomesThePhotosContent()
        {
            var memo = TakePhoto();
            phone.Host.Select("allToDoItemsListBox", 0);
            phone.Host.Tap("文字");
            phone.Host.Type("TextBox", "first smile");
            phone.Host.Tap("保存");
            Assert.Contains("/viewer.xaml", phone.Screen);
            // The memo taken before editing shows the new text, so the edit changed that object in
            // place.
            Assert.Equal("first smile", memo.LineOne);
            Assert.Equal("first smile", phone.Stored.Single().content);
            phone.Host.Tap("返回");
            Assert.Contains("0. <image 200x150> | first smile |", phone.Rows[0]);
        }

        [Fact]
        public void DeleteFromTheViewerRemovesThePhotoMemo()
        {
            TakePhoto();
            phone.Host.Select("allToDoItemsListBox", 0);
            // "ok" confirms the delete question that the tap raises.
            phone.Host.Answer("ok");
            phone.Host.Tap("删除");
            Assert.Contains("/MainPage.xaml", phone.Screen);
            Assert.Empty(phone.Rows);
            Assert.Empty(phone.Stored);
        }

        [Fact]
        public void CropImageScalesAPortraitPhotoTo200PixelsWide()
        {
            using (var source = File.OpenRead(phone.Photo(300, 600)))
            using (var thumbnail = SKBitmap.Decode(MainPage.CropImage(source)))
            {
                Assert.Equal(200, thumbnail.Width);
                // A 300x600 photo keeps its shape: 600 × 200 / 300 = 400.
                Assert.Equal(400, thumbnail.Height);
            }
        }

        [Fact]
        public void MemoIconIsTheThumbnailOrTheTypesIcon()
        {
            var memo = TakePhoto();
            Assert.Equal(200, memo.memoicon.PixelWidth);
            Assert.Equal("/Icons/microphone_icon_60x60.png", new BabyMemo { memotype = "s" }.memoicon.UriSource.OriginalString);
            Assert.Equal("/Icons/notepad_icon_60x60.png", new BabyMemo { memotype = "t" }.memoicon.UriSource.OriginalString);
            // A type with no icon of its own gives no icon at all.
            Assert.Null(new BabyMemo { memotype = "x" }.memoicon);
        }
    }
}
