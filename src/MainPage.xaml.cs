/*
 * Main list page of a memo app: it starts text and voice memos, takes or picks photos, and backs
 * up memo files to SkyDrive. Photo results go the same way through both task handlers: the full
 * image bytes are written under "bigpic", a 200-pixel-wide JPEG copy under "smallpic", and then a
 * memo of type "i" holding both relative paths is added to App.ViewModel. Uploading needs a Live
 * session from SignInButton_SessionChanged and the four SkyDrive folder IDs held by
 * App.LiveViewModel. The isolated store folders made in the constructor are the ones the saved
 * memo paths point into.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using Microsoft.Phone;
using Microsoft.Live;
using Microsoft.Live.Controls;
using System.Windows.Resources;



namespace CloudNotes
{
    public partial class MainPage : PhoneApplicationPage
    {

        /// <summary>
        /// Camera and photo chooser tasks are created once, with their Completed handlers attached
        /// in the constructor, so results come back to this page.
        /// </summary>
        private CameraCaptureTask ctask;
        private PhotoChooserTask atask;
        private IsolatedStorageFile isf;
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            //建立物理子目录，用来存储语音、图片
            isf = IsolatedStorageFile.GetUserStoreForApplication();
            // Creates the three folders that the photo save helpers write into and that memo paths
            // such as "smallpic\\name.jpg" refer to.
            isf.CreateDirectory("sound");
            isf.CreateDirectory("bigpic");
            isf.CreateDirectory("smallpic");

            // The page binds to the memo view model, while the profile pivot binds separately to
            // the Live view model for sign-in and upload.
            DataContext = App.ViewModel;
            this.profilePivot.DataContext = App.LiveViewModel;   //LiveID连接，上传

            this.Loaded += new RoutedEventHandler(MainPage_Loaded);

            ctask = new CameraCaptureTask();
            ctask.Completed += new EventHandler<PhotoResult>(ctask_Completed);
            atask = new PhotoChooserTask();
            atask.Completed += new EventHandler<PhotoResult>(atask_Completed);

        }
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #region 上传
        //把未上传的录音、图片备份到SkyDrive
        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msbr;
            // Uploads run only when the app album and all three file-type folder IDs on SkyDrive
            // are known; an empty ID means that folder has not been created or found yet.
            if (App.LiveViewModel.cloudnotesAlbum.ID != string.Empty
                && App.LiveViewModel.soundSkyDrive.ID != string.Empty
                && App.LiveViewModel.bigpicSkyDrive.ID != string.Empty
                && App.LiveViewModel.smallpicSkyDrive.ID != string.Empty)
            {
                foreach (BabyMemo memo in App.ViewModel.AllBabyMemos)
                {
                    // Each file type has its own uploaded flag, so a memo with a picture but no
                    // sound uploads only its picture files, and a file already marked uploaded is
                    // not sent again.
                    if (!memo.sounduploaded && memo.sound != null && !memo.sound.Equals(""))
                    {
                        App.LiveViewModel.Upload(App.LiveViewModel.soundSkyDrive, memo.sound, memo, "sound");
                    }
                    if (!memo.bigpicuploaded && memo.bigpic != null && !memo.bigpic.Equals(""))
                    {
                        App.LiveViewModel.Upload(App.LiveViewModel.bigpicSkyDrive, memo.bigpic, memo, "bigpic");
                    }
                    if (!memo.smallpicuploaded && memo.smallpic != null && !memo.smallpic.Equals(""))
                    {
                        App.LiveViewModel.Upload(App.LiveViewModel.smallpicSkyDrive, memo.smallpic, memo, "smallpic");
                    }
                }
            }
            else
            {
                // When any folder ID is missing, the user is asked to create the CloudNotes
                // folder; this click only creates it, and no upload is started here.
                msbr = MessageBox.Show("尚未在SkyDrive上创建，CloudNotes数据目录，马上创建，然后备份内容？", "信息提示", MessageBoxButton.OKCancel);
                // The folder is created only if the user agrees and the album ID is still empty,
                // so a missing sub-folder ID alone does not lead to a second album.
                if (msbr.Equals(MessageBoxResult.OK) && App.LiveViewModel.cloudnotesAlbum.ID == string.Empty)
                {
                    App.LiveViewModel.CreateFolder("IxnevikCloudNotes");
                }
            }
        }
        //登录状态改变
        private void SignInButton_SessionChanged(object sender, LiveConnectSessionChangedEventArgs e)
        {
            // Only a connected, non-null session is stored for later Live calls, and Live data is
            // loaded once, on the first sign-in.
            if (e.Session != null && e.Status == LiveConnectSessionStatus.Connected)
            {
                App.Session = e.Session;
                if (!App.LiveViewModel.IsDataLoaded)
                {
                    App.LiveViewModel.LoadData();
                }
            }
        }
        #endregion
        #region 功能按钮
        private void MainListBox_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so the tap is ignored.
            if (allToDoItemsListBox.SelectedIndex == -1)
                return;
            string targetPage = "";
            // The same list index is used for the lookup here and in the query string, so the
            // target page finds the memo by its position in AllBabyMemos; this needs the list box
            // order to match that collection.
            BabyMemo babyMemo = App.ViewModel.AllBabyMemos.ElementAt(allToDoItemsListBox.SelectedIndex);
            if (babyMemo.memotype.Equals("i"))
            {
                targetPage = "viewer";
            }
            else if (babyMemo.memotype.Equals("s"))
            {
                targetPage = "voicememo";
            }
            else if (babyMemo.memotype.Equals("t"))
            {
                targetPage = "textmemo";
            }
            // A memo type other than "i", "s" or "t" leaves targetPage empty, and no navigation
            // happens.
            if (!targetPage.Equals(""))
            {  
                //异步导航
                NavigationService.Navigate(new Uri("/" + targetPage + ".xaml?selectedItem=" + allToDoItemsListBox.SelectedIndex, UriKind.Relative));
            }
        }
        //备忘类型：type  t-文字，s-语音，i-图片
        //写文字备忘录
        private void textIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/textmemo.xaml", UriKind.Relative));
        }
        //写语音备忘录
        private void micIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/voicememo.xaml", UriKind.Relative));
        }
        //拍照备忘录
        private void photoIconButton_Click(object sender, EventArgs e)
        {
                    ctask.Show();
        }
        //选择相册里的照片
        private void albumIconButton_Click(object sender, EventArgs e)
        {
            // ShowCamera adds a camera option to the chooser, and either path ends in
            // atask_Completed.
            atask.ShowCamera = true;
            atask.Show();
        }
        //退出程序
        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }
        #endregion
        #region 拍照完成
        //照片获取拍照完成之后，存储到存储空间里，然后再创建info信息，存储到数据里，
        private void ctask_Completed(object sender, PhotoResult e)
        {
            if (e.TaskResult == TaskResult.OK)
            {
                if (e.ChosenPhoto != null)
                {
                    DateTime now = new DateTime();
                    now = DateTime.Now;
                    // The file name comes from the time to the second, e.g. 20240102_030405.jpg;
                    // two photos saved within the same second get the same name and the later one
                    // replaces the earlier file.
                    String imagename = now.ToString("yyyyMMdd_HHmmss");//时间命名内容
                    String smallpic = "smallpic\\" + imagename + ".jpg";
                    String bigpic = "bigpic\\" + imagename + ".jpg";
                    //存储图片，小图片路径，大图片路径
                    byte[] fileBytes = null;
                    // The buffer is filled with the full photo, however many reads that takes.
                    fileBytes = new byte[e.ChosenPhoto.Length];
                    e.ChosenPhoto.ReadExactly(fileBytes, 0, fileBytes.Length);
                    // The original bytes are stored unchanged as the big picture, without decoding
                    // or re-encoding.
                    SaveToLocalStorage(fileBytes, imagename + ".jpg", "bigpic");

                    // The stream has already been read to its end, which is why CropImage rewinds
                    // it before decoding the thumbnail.
                    SaveStreamToLocalStorage(CropImage(e.ChosenPhoto), imagename + ".jpg", "smallpic");

                    //填充BabyMemo信息，存储到数据库里
                    BabyMemo memo = new BabyMemo()
                    {
                        memotype = "i",
                        smallpic = smallpic,
                        bigpic = bigpic,
                        memotime = now
                    };
                    //存储数据
                    App.ViewModel.AddBabyMemo(memo);
                       
                }
            }
        }
        /// <summary>
        /// 剪切图片
        /// </summary>
        /// <param name="soucre">源图片</param>
        public static Stream CropImage(Stream soucre)
        {
            // maxSize is used twice: as the 0.8 scale factor and as the JPEG quality of the
            // thumbnail.
            int maxSize=80;
            // Rewinds to the start because the caller has already read the stream to its end for
            // the full-size copy.
            soucre.Seek(0, 0);
            double Square = maxSize / 100.0;
            // 获取源图宽高
            WriteableBitmap bt = PictureDecoder.DecodeJpeg(soucre);
            double ss = bt.PixelWidth * Square;
            double ss1 = bt.PixelHeight * Square;
            MemoryStream ms1 = new MemoryStream();

            int width = 200;
            // The 0.8 factor cancels out, so the height keeps the aspect ratio at a fixed width of
            // 200; for a 1600x1200 photo, 200 / 1280 * 960 = 150.
            int height = (int)System.Math.Round((200 / (ss)) * (ss1));
            // Encodes the resized image at quality 80 into a memory stream and rewinds it so the
            // caller can read it from the start.
            bt.SaveJpeg(ms1, width, height, 0, maxSize);
            ms1.Seek(0, 0);
            return ms1;
        }

        #endregion
        #region  照相机选择相片之后发生的动作


        /// <summary>
        /// Handles a picture chosen from the album or taken through the chooser, in the same way as
        /// ctask_Completed, producing a type "i" memo.
        /// </summary>
        private void atask_Completed(object sender, PhotoResult e)//完成后做什么
        {
            if (e.TaskResult == TaskResult.OK)
            {
                if (e.ChosenPhoto != null)
                {
                    DateTime now = new DateTime();
                    now = DateTime.Now;
                    String imagename = now.ToString("yyyyMMdd_HHmmss");//时间命名内容
                    String smallpic = "smallpic\\" + imagename + ".jpg";
                    String bigpic = "bigpic\\" + imagename + ".jpg";
                    //存储图片，小图片路径，大图片路径
                    byte[] fileBytes = null;
                    fileBytes = new byte[e.ChosenPhoto.Length];
                    e.ChosenPhoto.ReadExactly(fileBytes, 0, fileBytes.Length);
                    SaveToLocalStorage(fileBytes, imagename + ".jpg", "bigpic");
                    SaveStreamToLocalStorage(CropImage(e.ChosenPhoto), imagename + ".jpg", "smallpic");

                    //填充BabyMemo信息，存储到数据库里
                    BabyMemo memo = new BabyMemo()
                    {
                        memotype = "i",
                        smallpic = smallpic,
                        bigpic = bigpic,
                        memotime = now
                    };
                    //存储数据
                    App.ViewModel.AddBabyMemo(memo);
                }
            }

        }
     //存储文件路径 oldFile 文件新名字 newFile 新目录
        public void SaveFileToLocalStorage(string FileName , string imageFileName, string imageFolder)
        {
            // Copies an image already in isolated storage to another folder by decoding it and
            // re-encoding it as a full-size JPEG at quality 85; a null or empty source name does
            // nothing.
            if (FileName == null || FileName.Equals(""))
                return;
            IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication();
            if (!file.DirectoryExists(imageFolder))
            {
                file.CreateDirectory(imageFolder);
            }
            string filePath = System.IO.Path.Combine(imageFolder, imageFileName);
            // The source must already exist, since FileMode.Open throws when it does not;
            // CreateFile replaces any file already at the target path.
            using (var oldFile = file.OpenFile(FileName, FileMode.Open, FileAccess.Read))
            {
                using (var newFile = file.CreateFile(filePath))
                {
                    // The bit map image object
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    // Retrieve image from stream
                    image.SetSource(oldFile);
                    // Retrieve writable bit map image object

                    System.Windows.Media.Imaging.WriteableBitmap bmp = new System.Windows.Media.Imaging.WriteableBitmap(image);

                    // Save to IsolatedStorage

                    bmp.SaveJpeg(newFile, bmp.PixelWidth, bmp.PixelHeight, 0, 85);
                    newFile.Close();
                }

                oldFile.Close();
            }
        }
        //存储byte文件
        public static void SaveToLocalStorage(byte[] _imageBytes, string imageFileName, string imageFolder)
        {
            // Writes the raw bytes exactly as given, creating the folder first if needed; null
            // bytes write nothing.
            if (_imageBytes == null)
                return;
            var cache = IsolatedStorageFile.GetUserStoreForApplication();
            if (!cache.DirectoryExists(imageFolder))
            {
                cache.CreateDirectory(imageFolder);
            }
            string filePath = System.IO.Path.Combine(imageFolder, imageFileName);
            using (IsolatedStorageFileStream fileStream = cache.CreateFile(filePath))
            {
                fileStream.Write(_imageBytes, 0, _imageBytes.Length);
            }
        }
 //存储Stream文件
        public void SaveStreamToLocalStorage(Stream stream, string imageFileName, string imageFolder)
        {

            // Decodes the given image stream and writes it back as a JPEG at its own pixel size
            // and quality 85, so the thumbnail from CropImage is encoded a second time.
            if (stream == null)
                return;

            IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication();
            if (!file.DirectoryExists(imageFolder))
            {
                file.CreateDirectory(imageFolder);
            }
            string filePath = System.IO.Path.Combine(imageFolder, imageFileName);
            using (IsolatedStorageFileStream fileStream = file.CreateFile(filePath))
            {
                // The bit map image object
                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();

                // Retrieve image from stream
                image.SetSource(stream);

                // Retrieve writable bit map image object
                var bmp = new System.Windows.Media.Imaging.WriteableBitmap(image);

                // Save to IsolatedStorage
                bmp.SaveJpeg(fileStream, bmp.PixelWidth, bmp.PixelHeight, 0, 85);
                fileStream.Close();
            }
        }
        #endregion
    }
}
