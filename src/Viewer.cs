/*
 * Shows one memo's picture from isolated storage, with drag, pinch and tap gestures, and plays its
 * recording. OnNavigatedTo turns the selectedItem query value into an index into
 * App.ViewModel.AllBabyMemos, loads that memo's picture into ImgPanel and enables playback only
 * when the memo has a sound path. A GameTimer pumps FrameworkDispatcher from construction until
 * the page is left with back, which SoundEffect playback needs. The gesture handlers share the
 * transform: pinch start records the scale and center that pinch delta then uses. The menu and
 * buttons delete the memo or pass the same index on to the voice and text pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework;
using Microsoft.Phone.Info;
using System.Windows.Navigation;
using Microsoft.Xna.Framework.Audio;

namespace CloudNotes
{
    public partial class viewer : PhoneApplicationPage
    {
        // Used to refer to the memo to be viewed
        string selectedItem;
        string tempJPEG = "";
        /// <summary>
        /// Stays empty when the memo has no sound, so playIconButton_Click does nothing.
        /// </summary>
        string voicefile = "";
        SoundEffect birdSound;
        /// <summary>
        /// Set only in OnNavigatedTo when selectedItem is present; otherwise it stays null.
        /// </summary>
        BabyMemo memo;
		
        /// <summary>
        /// Delete removes the memo from the database only while this is false.
        /// </summary>
        bool newitem = false;

        private double initialAngle;
        /// <summary>
        /// Holds ScaleX at pinch start, so each pinch delta scales from that value rather than
        /// compounding on the previous event.
        /// </summary>
        private double initialScale;
        GameTimer timer;
        
        public viewer()
        {
            InitializeComponent();

            // Timer to simulate the XNA game loop (audio playback is from XNA)
            timer = new GameTimer();
            // 33 ms gives about 30 updates per second.
            timer.UpdateInterval = TimeSpan.FromMilliseconds(33);
            // SoundEffect playback needs FrameworkDispatcher pumped; GameTimer runs this on the UI
            // thread, and exceptions are swallowed so the timer keeps running until the page is
            // left with back.
            timer.Update += delegate { try { FrameworkDispatcher.Update(); } catch { } };
            timer.Start();

            // Pumps the dispatcher once right away instead of waiting for the first tick.
            FrameworkDispatcher.Update();
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            System.Collections.Generic.IDictionary<string, string> queryStrings = NavigationContext.QueryString;
            // Handles selectedItem value on navigation to retrieve an individual item
            if (queryStrings.ContainsKey("selectedItem"))
            {
                selectedItem = queryStrings["selectedItem"];
                // The query value is a position in the list, so "3" picks the fourth memo. A
                // non-numeric value throws FormatException, and an index past the end throws
                // ArgumentOutOfRangeException.
                memo = App.ViewModel.AllBabyMemos.ElementAt<BabyMemo>(
                    Int32.Parse(selectedItem));

                tempJPEG = memo.bigpic;

                // If the picture file is missing, this image never gets a source and the panel
                // shows nothing.
                BitmapImage bi = new BitmapImage();

                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isf.FileExists(tempJPEG))
                    {
                        using (var isfs = isf.OpenFile(tempJPEG, FileMode.Open, FileAccess.Read))
                        {
                            //File loaded from IsoStore
                            bi.SetSource(isfs);
                        }

                    }
                }
                ImgPanel.Source = bi;

                // The third application bar button is enabled only for a non-null, non-empty sound
                // path.
                if (memo.sound != null && !memo.sound.Equals(""))
                {
                    (this.ApplicationBar.Buttons[2] as ApplicationBarIconButton).IsEnabled = true;

                    voicefile = memo.sound;
                }
            }
        }
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // The timer is stopped only when leaving with back, so it keeps running while the
            // voice or text page is on top and playback still works after returning.
            if (e.NavigationMode == NavigationMode.Back)
                timer.Stop();
            base.OnNavigatedFrom(e);
        }

        private void deleteMenuItem_Click(object sender, EventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("确定删除此项的所有内容吗，包括图片、录音、文字？", "信息提示", MessageBoxButton.OKCancel);

            // NavigationService.GoBack runs afterwards whether the prompt was confirmed or
            // cancelled.
            if (result.Equals(MessageBoxResult.OK))
            {
                if (!newitem)
                {
                    App.ViewModel.DeleteBabyMemo(memo);
                }
            }
            // Return to the main page
            NavigationService.GoBack();
        }
        #region Gesture Support
        private void OnTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // A tap resets pan and zoom; the pinch center from the last pinch is kept.
            transform.TranslateX = 0.0;
            transform.TranslateY = 0.0;
            transform.ScaleX = 1.0;
            transform.ScaleY = 1.0;
        }

        private void OnDoubleTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
        }

        private void OnHold(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
        }

        private void OnDragStarted(object sender, DragStartedGestureEventArgs e)
        {
        }

        private void OnDragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            // Each drag delta is added to the current offset, so the image follows the finger.
            transform.TranslateX += e.HorizontalChange;
            transform.TranslateY += e.VerticalChange;
        }

        private void OnDragCompleted(object sender, DragCompletedGestureEventArgs e)
        {

        }

        private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            initialScale = transform.ScaleX;

            // Find center point of the pinch, in coordinates of the displayed (transformed) image
            System.Windows.Point fp0 = e.GetPosition(ImgPanel, 0);
            System.Windows.Point fp1 = e.GetPosition(ImgPanel, 1);
            // Midpoint of the two touches: for example, points (100,200) and (300,400) give
            // (200,300).
            System.Windows.Point displayPoint = new System.Windows.Point(
                fp0.X + (fp1.X - fp0.X) / 2.0, fp0.Y + (fp1.Y - fp0.Y) / 2.0);

            // Set the scaling center point to the pinch center point
            transform.CenterX = displayPoint.X;
            transform.CenterY = displayPoint.Y;
        }

        private void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            // For example, a start scale of 2 and a distance ratio of 1.5 give 3. ScaleY copies it
            // to keep the aspect ratio.
            transform.ScaleX = initialScale * e.DistanceRatio;
            transform.ScaleY = transform.ScaleX;
        }
        private void OnPinchCompleted(object sender, PinchGestureEventArgs e)
        {
        }

        private void OnFlick(object sender, FlickGestureEventArgs e)
        {
        }
        #endregion

        private void micIconButton_Click(object sender, EventArgs e)
        {
            // Passes the same list index on, so the voice page edits this memo.
            NavigationService.Navigate(new Uri("/voicememo.xaml?selectedItem=" + selectedItem, UriKind.Relative));
        }

        private void playIconButton_Click(object sender, EventArgs e)
        {
            if(!voicefile.Equals(""))
            {
                // The sound of the last press is released before the file is loaded again.
                if (birdSound != null)
                    birdSound.Dispose();
                // On any load failure birdSound is left null, so Play throws the
                // NullReferenceException handled below.
                LoadSound(voicefile, out birdSound);
                try
                {
                    birdSound.Play();
                }
                catch (NullReferenceException)
                {
                    MessageBox.Show("录音无法播放。");
                }
            }
        }
        private void LoadSound(string SoundFilePath, out SoundEffect Sound)
        {
            // Null is set first, so every failure path returns null.
            Sound = null;
            
            try
            {
                using (var isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isf.FileExists(SoundFilePath))
                    {
                        using (var isfs = isf.OpenFile(SoundFilePath, FileMode.Open, FileAccess.Read))
                        {
                            Sound = SoundEffect.FromStream(isfs);
                        }
                    }
                    else
                    {
                        MessageBox.Show("无法读取 " + SoundFilePath);
                    }
                }
            }
            catch (Exception)
            {
                // Catches storage and decode errors, such as SoundEffect.FromStream rejecting the
                // file, and reports them the same way as a missing file.
                MessageBox.Show("无法读取 " + SoundFilePath);
            }
        }

        private void textIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/textmemo.xaml?selectedItem=" + selectedItem, UriKind.Relative));
        }

        private void gobackIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
