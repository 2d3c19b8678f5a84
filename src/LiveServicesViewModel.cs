/*
 * Connects the app to a signed-in Live session: it loads the user's name and picture, lists the
 * SkyDrive root, finds or creates the app folder and its subfolders smallpic, bigpic and sound,
 * and uploads or downloads files through them. Each call only starts a request, and its paired
 * Completed handler stores the result in shared fields that later calls need; CreateSubFolder, for
 * example, posts into cloudnotesAlbum.ID and must follow the handler that sets it. uploadCounter
 * tracks pending uploads, and IsUpLoaded combines it with the four folder IDs for views. Every
 * request uses App.Session.
 */
using Microsoft.Live;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text.RegularExpressions;

namespace CloudNotes
{
    public class LiveServicesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The subfolder records are replaced by whichever handler finds or creates the folder with
        /// the matching name; an empty ID is treated as a folder not yet known.
        /// </summary>
        public SkydriveAlbum smallpicSkyDrive;
        public SkydriveAlbum bigpicSkyDrive;
        public SkydriveAlbum soundSkyDrive;
        /// <summary>
        /// Name of the app folder searched for in the SkyDrive root listing and passed to
        /// CreateFolder when no item carries it.
        /// </summary>
        private string cloudnotesPath = "IxnevikCloudNotes";
        public SkydriveAlbum cloudnotesAlbum;
        /// <summary>
        /// Starts true and is set false by any failed subfolder creation; nothing in this class
        /// sets it back.
        /// </summary>
        public bool allsubfordercreated = true;
        /// <summary>
        /// Number of uploads started and not yet completed; Upload raises it and
        /// uploadClient_UploadCompleted lowers it on success or failure.
        /// </summary>
        public int uploadCounter;

        /// <summary>
        /// Computed on every read rather than stored: true only when all four folder IDs are
        /// non-empty and no upload is pending. The setter ignores its value and only raises
        /// PropertyChanged, so the callbacks assign it to make bindings re-read the getter.
        /// </summary>
        public bool IsUpLoaded
        {
            get
            {
                bool result = true;
                result = result && smallpicSkyDrive.ID != string.Empty;
                result = result && bigpicSkyDrive.ID != string.Empty;
                result = result && soundSkyDrive.ID != string.Empty;
                result = result && cloudnotesAlbum.ID != string.Empty;
                result = result && uploadCounter == 0;
                return result;
            }
            set
            {
                NotifyPropertyChanged("IsUpLoaded");
            }
        }

        public LiveServicesViewModel()
        {
            // All folder records exist from the start, so IsUpLoaded and the ID checks in the
            // handlers can read them before any folder is found.
            this.Albums = new ObservableCollection<SkydriveAlbum>();
            cloudnotesAlbum = new SkydriveAlbum();
            smallpicSkyDrive = new SkydriveAlbum();
            bigpicSkyDrive = new SkydriveAlbum();
            soundSkyDrive = new SkydriveAlbum();
        }

        /// <summary>
        /// Receives every root item and every item inside the app folder as they are listed;
        /// nothing in this class removes entries.
        /// </summary>
        public ObservableCollection<SkydriveAlbum> Albums { get; private set; }

        private string _profileImage = string.Empty;
        public string ProfileImage
        {
            get
            {
                return this._profileImage;
            }
            set
            {
                this._profileImage = value;
                NotifyPropertyChanged("ProfileImage");
            }
        }

        private string _fullName = string.Empty;
        public string FullName
        {
            get
            {
                return this._fullName;
            }
            set
            {
                this._fullName = value;
                NotifyPropertyChanged("FullName");
            }
        }

        /// <summary>
        /// Set by LoadData once the requests are started, not when they finish; App checks it on
        /// activation to decide whether to call LoadData.
        /// </summary>
        public bool IsDataLoaded { get; private set; }

        private SkydriveAlbum _selectedAlbum;
        public SkydriveAlbum SelectedAlbum
        {
            get
            {
                return this._selectedAlbum;
            }
            set
            {
                this._selectedAlbum = value;
                this.NotifyPropertyChanged("SelectedAlbum");
            }
        }

        private SkydrivePhoto _selectedPhoto;
        public SkydrivePhoto SelectedPhoto
        {
            get
            {
                return this._selectedPhoto;
            }
            set
            {
                this._selectedPhoto = value;
                this.NotifyPropertyChanged("SelectedPhoto");
            }
        }

        public void LoadData()
        {
            // If we're not signed in, don't attempt to load data.
            if (App.Session == null)
                return;

            // Both calls only start requests, so IsDataLoaded becomes true before any result
            // arrives.
            GetProfileData();
            GetAlubmData();

            this.IsDataLoaded = true;
        }

        private void GetProfileData()
        {
            // One client per request, so each GetCompleted handler receives only its own response:
            // "me" supplies the name and "me/picture" a picture location.
            LiveConnectClient client = new LiveConnectClient(App.Session);
            client.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(clientGetMe_GetCompleted);
            client.GetAsync("me");

            LiveConnectClient pictureClient = new LiveConnectClient(App.Session);
            pictureClient.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(clientGetPicture_GetCompleted);
            pictureClient.GetAsync("me/picture");
        }

        private void clientGetPicture_GetCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            // On error the property keeps its previous value, which starts as an empty string.
            if (e.Error == null)
            {
                this.ProfileImage = (string)e.Result["location"];
            }
        }

        private void clientGetMe_GetCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                this.FullName = (string)e.Result["name"];
            }
        }

        // Creates the app folder under the SkyDrive root; the subfolders are created inside it.
        public void CreateFolder(string fordername="IxnevikCloudNotes")
        {
            // The folder name travels as the request body, and the parent is the SkyDrive root.
            var folderData = new Dictionary<string, object>();
            folderData.Add("name", fordername);

            var folderClient = new LiveConnectClient(App.Session);
            folderClient.PostCompleted += new EventHandler<LiveOperationCompletedEventArgs>(CreateFolder_Completed);
            folderClient.PostAsync("me/skydrive", folderData);

            
        }
        /// <summary>
        /// Stores the new folder as cloudnotesAlbum before creating the subfolders, because
        /// CreateSubFolder posts into cloudnotesAlbum.ID.
        /// </summary>
        private void CreateFolder_Completed(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var album = new SkydriveAlbum();
                album.Title = (string)e.Result["name"];
                album.Description = (string)e.Result["description"];
                album.ID = (string)e.Result["id"];
                this.cloudnotesAlbum = album;

                this.CreateSubFolder("smallpic");
                this.CreateSubFolder("bigpic");
                this.CreateSubFolder("sound");
                
            }
            else
            {
                var errorMessage = "Error calling API: " + e.Error.ToString();
            }
        }

        public void CreateSubFolder(string fordername)
        {
            var folderData = new Dictionary<string, object>();
            folderData.Add("name", fordername);

            var folderClient = new LiveConnectClient(App.Session);
            folderClient.PostCompleted += new EventHandler<LiveOperationCompletedEventArgs>(CreateSubFolder_Completed);
            // The folder name is passed as user state so the shared completion handler can tell
            // which of the requests finished, since they may complete in any order.
            folderClient.PostAsync(cloudnotesAlbum.ID, folderData, fordername);


        }
        private void CreateSubFolder_Completed(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var album = new SkydriveAlbum();
                album.Title = (string)e.Result["name"];
                album.Description = (string)e.Result["description"];
                album.ID = (string)e.Result["id"];
                // For example, a request started with "bigpic" returns "bigpic" here and fills
                // bigpicSkyDrive; any other name changes no field.
                var FolderType = e.UserState as string;
                switch (FolderType)
                {
                    case "bigpic":
                        this.bigpicSkyDrive = album;
                        break;
                    case "smallpic":
                        this.smallpicSkyDrive = album;
                        break;
                    case "sound":
                        this.soundSkyDrive = album;
                        break;
                    default:
                        break;
                }

            }else
            {
                this.allsubfordercreated = false;
            }
            // Assigned after success or failure so bindings re-evaluate IsUpLoaded with the new
            // ID.
            IsUpLoaded = true;
        }

        /// <summary>
        /// Lists the SkyDrive root; the handler looks for the app folder among the results.
        /// </summary>
        private void GetAlubmData(string path="/me/skydrive/files")
        {
            LiveConnectClient client = new LiveConnectClient(App.Session);
            client.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(clientFolder_GetCompleted);
            client.GetAsync(path);
        }

        private void clientFolder_GetCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // The response keeps its items under "data", each a dictionary read for name,
                // description and id.
                var datacollection = (List<object>)e.Result["data"];
                foreach (IDictionary<string, object> item in datacollection)
                {
                    var album = new SkydriveAlbum();
                    album.Title = (string)item["name"];
                    album.Description = (string)item["description"];
                    album.ID = (string)item["id"];
                    
                    this.Albums.Add(album);

                    // The match is exact and case-sensitive. When found, the folder becomes
                    // cloudnotesAlbum and its contents are listed to locate the subfolders.
                    if (album.Title.Equals(cloudnotesPath))
                    {
                        this.cloudnotesAlbum = album;
                        //load subfolder
                        this.GetSubData(cloudnotesAlbum.ID);
                    }
                    
                }
                // Checked after the whole listing, so the app folder is created only when no root
                // item matched; a matched folder has already started GetSubData instead.
                if (cloudnotesAlbum.ID == string.Empty)
                {
                    this.CreateFolder(cloudnotesPath);
                }

            }
        }

        /// <summary>
        /// Lists the contents of the folder whose ID is given, by appending /files to it.
        /// </summary>
        private void GetSubData(string path)
        {
            LiveConnectClient client = new LiveConnectClient(App.Session);
            client.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(subFolder_GetCompleted);
            client.GetAsync(path + "/files");
        }

        private void subFolder_GetCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var datacollection = (List<object>)e.Result["data"];
                foreach (IDictionary<string, object> item in datacollection)
                {
                    var album = new SkydriveAlbum();
                    album.Title = (string)item["name"];
                    album.Description = (string)item["description"];
                    album.ID = (string)item["id"];

                    this.Albums.Add(album);

                    // Items are matched by exact title; a folder in the app folder named smallpic,
                    // bigpic or sound fills the matching field.
                    if (album.Title.Equals("smallpic"))
                    {
                        smallpicSkyDrive = album;
                    }
                    if (album.Title.Equals("bigpic"))
                    {
                        bigpicSkyDrive = album;
                    }
                    if (album.Title.Equals("sound"))
                    {
                        soundSkyDrive = album;
                    }
                }
                // Each subfolder still without an ID after the listing is created, so a partly set
                // up app folder gets only the missing ones.
                if (smallpicSkyDrive.ID == string.Empty)
                {
                    this.CreateSubFolder("smallpic");
                }
                if (bigpicSkyDrive.ID == string.Empty)
                {
                    this.CreateSubFolder("bigpic");
                }
                if (soundSkyDrive.ID == string.Empty)
                {
                    this.CreateSubFolder("sound");
                }


            }
            // Assigned even when the listing fails, letting bindings re-read IsUpLoaded.
            IsUpLoaded = true;
        }
        
        private void GetAlbumPicture(SkydriveAlbum albumItem)
        {
            LiveConnectClient client = new LiveConnectClient(App.Session);
            client.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(albumPictureClient_GetCompleted);
            // The album is passed as user state so the handler writes the picture location onto
            // that same object.
            client.GetAsync(albumItem.ID + "/picture", albumItem);
        }

        private void albumPictureClient_GetCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var albumItem = (SkydriveAlbum)e.UserState;
                albumItem.AlbumPicture = (string)e.Result["location"];
            }
        }
        private void DownloadPictures(SkydriveAlbum albumItem)
        {
            LiveConnectClient client = new LiveConnectClient(App.Session);
            client.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(folderListClient_GetCompleted);
            // The album is passed as user state so the handler refills that album's Photos.
            client.GetAsync(albumItem.ID + "/files", albumItem);
        }

        private void folderListClient_GetCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                int count = 0;

                var photoAlbum = (SkydriveAlbum)e.UserState;
                // Cleared first so a repeated listing replaces the photos instead of appending to
                // them.
                photoAlbum.Photos.Clear();

                var datacollection = (List<object>)e.Result["data"];
                foreach (IDictionary<string, object> item in datacollection)
                {
                    var photo = new SkydrivePhoto();
                    photo.Title = (string)item["name"];
                    photo.Subtitle = (string)item["name"];
                    photo.PhotoUrl = (string)item["source"];
                    photo.Description = (string)item["description"];
                    photo.ID = (string)item["id"];
                    if (photoAlbum != null)
                    {
                        photoAlbum.Photos.Add(photo);
                    }
                    // The comparison uses the value before the increment and runs after the add,
                    // so the twelfth item (count 11 > 10) is added and then breaks the loop: at
                    // most 12 photos are kept.
                    if (count++ > 10)
                    {
                        break;
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Does nothing without a selected photo. The photo's title goes as user state and becomes
        /// the file name in isolated storage.
        /// </summary>
        internal void Download()
        {
            if (SelectedPhoto == null)
                return;

            LiveConnectClient client = new LiveConnectClient(App.Session);
            client.DownloadCompleted += new EventHandler<LiveDownloadCompletedEventArgs>(downloadClient_DownloadCompleted);
            client.DownloadAsync(SelectedPhoto.ID + "/content", SelectedPhoto.Title);
        }

        private void downloadClient_DownloadCompleted(object sender, LiveDownloadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var memoryStream = (MemoryStream)e.Result;

                // The file is named after the photo selected when the download started, which
                // travels as the user state.
                string imageName = (string)e.UserState;

                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                // A file with the same name is deleted first so the download replaces it.
                if (store.FileExists(imageName))
                {
                    store.DeleteFile(imageName);
                }
                IsolatedStorageFileStream isFileStream = store.CreateFile(imageName);
                // GetBuffer can return an array longer than the stream's data, so only Length
                // bytes are written.
                isFileStream.Write(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                isFileStream.Close();
            }
        }
        
        /// <summary>
        /// The counter rises only when the file exists and its upload starts, so that upload's
        /// completion brings it back down.
        /// </summary>
        internal void Upload(SkydriveAlbum tmpSkyDrivePath, string pathfilename, BabyMemo memo, String uploadtype)
        {
            IsUpLoaded = false;
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream fileStream;

            // With no such file nothing is uploaded: the counter is unchanged, no handler runs and
            // the memo flag stays unset.
            if (store.FileExists(pathfilename))
            {
                uploadCounter++;
                // The stream stays open for the upload and travels in the user state so the
                // completion handler can close it.
                fileStream = store.OpenFile(pathfilename, FileMode.Open, FileAccess.Read);


                // The upload name is the part after the last backslash, e.g. "folder\a.jpg" gives
                // "a.jpg".
                string fileName = GetFile(pathfilename);

                LiveConnectClient client = new LiveConnectClient(App.Session);
                client.UploadCompleted += new EventHandler<LiveOperationCompletedEventArgs>(uploadClient_UploadCompleted);
                // Bundles the memo, the upload type and the open stream so the shared completion
                // handler knows which flag to set and which stream to close.
                BabyMemoUserState tmpUserState = new BabyMemoUserState();
                tmpUserState.memo = memo;
                tmpUserState.uploadtype = uploadtype;
                tmpUserState.fileStream = fileStream;

                client.UploadAsync(tmpSkyDrivePath.ID, fileName, fileStream,tmpUserState);
            }

        }
        
        private void uploadClient_UploadCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            // Decremented and the file closed before the error check, so a failed upload also
            // clears its pending count.
            uploadCounter--;
            ((BabyMemoUserState)e.UserState).fileStream.Close();
            IsUpLoaded = true;
            if (e.Error == null)
            {
                var args = (BabyMemoUserState)e.UserState;

                // The type picks which uploaded flag of the memo is set; an unknown type sets none
                // but the changes are still saved.
                switch (args.uploadtype)
                {
                    case "smallpic":
                        args.memo.smallpicuploaded = true;
                        break;
                    case "bigpic":
                        args.memo.bigpicuploaded = true;
                        break;
                    case "sound":
                        args.memo.sounduploaded = true;
                        break;
                    default:
                        break;
                }
                // Persists the memo flag through the MainViewModel that App's constructor creates.
                App.ViewModel.SaveChangesToDB();
            }
        }
        /// <summary>
        /// The greedy .+ runs to the last backslash and the optional group takes the rest. The
        /// first match's group is returned, so "a\b\c.wav" gives "c.wav"; input with no backslash,
        /// or ending in one, gives an empty string.
        /// </summary>
        private static string GetFile(string htmlCode)
        {
            string pattern = @".+\\(.+)?";
            Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
            foreach (Match m in r.Matches(htmlCode))
            {
                string f = m.Groups[1].Value;
                return f;
            }
            return "";
        }
    }
}
