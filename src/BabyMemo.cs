/*
 * Maps a memo row for LINQ to SQL and exposes it to data binding. Each column property stores into
 * a backing field, and its setter, only when the value differs, raises PropertyChanging before the
 * write and PropertyChanged after, so the DataContext's change tracker sees the old value and
 * bound views refresh. The other getters, smallpic_bmp, memoicon, memotime_string, LineOne and
 * LineTwo, are not columns and are recomputed on every read from the stored fields. memotype picks
 * the display path: "i" loads the thumbnail file named in smallpic from isolated storage, "s" and
 * "t" use packaged icons, and other values fall back to null or empty text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;

namespace CloudNotes
{
    /// <summary>
    /// Marks the class as a mapped table; because it raises PropertyChanging, LINQ to SQL can track
    /// edits from the events instead of keeping an original copy of every loaded memo.
    /// </summary>
    [Table]
    public class BabyMemo : INotifyPropertyChanged, INotifyPropertyChanging
    {
        // 定义Id
        private int _id;
        /// <summary>
        /// Filled by the database identity; AutoSync.OnInsert copies the generated value back after
        /// SubmitChanges inserts the row, so a new memo reads 0 until then.
        /// </summary>
        [Column(IsPrimaryKey = true,
         IsDbGenerated = true,
         DbType = "INT NOT NULL Identity",
         CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int ID
        {
            get { return _id; }
            set
            {
                // Skipping equal values keeps a no-op assignment from marking the entity modified
                // or firing either event; every column setter below follows this same pattern.
                if (_id != value)
                {
                    // Changing must come before the write so the tracker can still read the old
                    // value; Changed after it lets bindings read the new one.
                    NotifyPropertyChanging("ID");
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private string _tags;
        [Column]
        public string tags
        {
            get { return _tags; }
            set
            {
                if (_tags != value)
                {
                    NotifyPropertyChanging("tags");
                    _tags = value;
                    NotifyPropertyChanged("tags");
                }
            }
        }

        private string _memotype;
        [Column]
        public string memotype
        {
            get { return _memotype; }
            set
            {
                if (_memotype != value)
                {
                    NotifyPropertyChanging("memotype");
                    _memotype = value;
                    NotifyPropertyChanged("memotype");
                }
            }
        }

        private DateTime _memotime;
        [Column]
        public DateTime memotime
        {
            get { return _memotime; }
            set
            {
                if (_memotime != value)
                {
                    NotifyPropertyChanging("memotime");
                    _memotime = value;
                    NotifyPropertyChanged("memotime");
                }
            }
        }

        private string _content;
        [Column]
        public string content
        {
            get { return _content; }
            set
            {
                if (_content != value)
                {
                    NotifyPropertyChanging("content");
                    // LineOne is computed from content, so it is announced in step with content;
                    // otherwise a bound list would keep showing the old text.
                    NotifyPropertyChanging("LineOne");
                    _content = value;
                    NotifyPropertyChanged("content");
                    NotifyPropertyChanged("LineOne");
                }
            }
        }

        private double _lat;
        [Column]
        public double lat
        {
            get { return _lat; }
            set
            {
                if (_lat != value)
                {
                    NotifyPropertyChanging("lat");
                    _lat = value;
                    NotifyPropertyChanged("lat");
                }
            }
        }

        private double _lon;
        [Column]
        public double lon
        {
            get { return _lon; }
            set
            {
                if (_lon != value)
                {
                    NotifyPropertyChanging("lon");
                    _lon = value;
                    NotifyPropertyChanged("lon");
                }
            }
        }

        /// <summary>
        /// Holds an isolated-storage file path that smallpic_bmp and memoicon open; a path with no
        /// file behind it yields an image with no source.
        /// </summary>
        private string _smallpic;
        [Column]
        public string smallpic
        {
            get { return _smallpic; }
            set
            {
                if (_smallpic != value)
                {
                    NotifyPropertyChanging("smallpic");
                    _smallpic = value;
                    NotifyPropertyChanged("smallpic");
                }
            }
        }

        private string _bigpic;
        [Column]
        public string bigpic
        {
            get { return _bigpic; }
            set
            {
                if (_bigpic != value)
                {
                    NotifyPropertyChanging("bigpic");
                    _bigpic = value;
                    NotifyPropertyChanged("bigpic");
                }
            }
        }

        private string _sound;
        [Column]
        public string sound
        {
            get { return _sound; }
            set
            {
                if (_sound != value)
                {
                    NotifyPropertyChanging("sound");
                    _sound = value;
                    NotifyPropertyChanged("sound");
                }
            }
        }

        /// <summary>
        /// Builds a fresh BitmapImage on every read; when the file is absent it returns that empty
        /// image instead of null, and the using blocks close the stream and store right after
        /// SetSource.
        /// </summary>
        public BitmapImage smallpic_bmp
        {
            get
            {
                BitmapImage tmpImg = new BitmapImage();
                string imgFile = _smallpic;
                using (IsolatedStorageFile DB = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (DB.FileExists(imgFile))
                    {
                        using (IsolatedStorageFileStream stream = DB.OpenFile(imgFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            tmpImg.SetSource(stream);
                        }
                    }
                }
                return tmpImg;
            }
        }

        public BitmapImage memoicon
        {
            get
            {
                // memotype must be set before this is read, since Equals is called on it; matching
                // is case-sensitive, so "I" falls through to null.
                if (_memotype.Equals("i"))
                {
                    BitmapImage tmpImg = new BitmapImage();
                    string imgFile = _smallpic;
                    using (IsolatedStorageFile DB = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (DB.FileExists(imgFile))
                        {
                            using (IsolatedStorageFileStream stream = DB.OpenFile(imgFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                tmpImg.SetSource(stream);
                            }
                        }
                    }
                    return tmpImg;
                }
                else if (_memotype.Equals("s"))
                {
                    // The relative URI resolves against the application package, not isolated
                    // storage, so this branch and the "t" branch need no stored file.
                    BitmapImage tmpImg = new BitmapImage(new Uri("/Icons/microphone_icon_60x60.png", UriKind.Relative));
                    return tmpImg;
                }
                else if (_memotype.Equals("t"))
                {
                    BitmapImage tmpImg = new BitmapImage(new Uri("/Icons/notepad_icon_60x60.png", UriKind.Relative));
                    return tmpImg;
                }
                // Any other type code, including an empty one, yields null, so a bound Image shows
                // nothing.
                return null;
            }
        }


        public string memotime_string
        {
            get
            {
                // HH is the 24-hour clock: a memo saved at 2:05 PM shows 14:05.
                return _memotime.ToString("yyyy-MM-dd HH:mm");
            }
        }

        /// <summary>
        /// Plain boolean column; a new memo starts with this flag and the two below false until
        /// code sets them.
        /// </summary>
        private bool _bigpicuploaded;
        [Column]
        public bool bigpicuploaded
        {
            get { return _bigpicuploaded; }
            set
            {
                if (_bigpicuploaded != value)
                {
                    NotifyPropertyChanging("bigpicuploaded");
                    _bigpicuploaded = value;
                    NotifyPropertyChanged("bigpicuploaded");
                }
            }
        }

        private bool _smallpicuploaded;
        [Column]
        public bool smallpicuploaded
        {
            get { return _smallpicuploaded; }
            set
            {
                if (_smallpicuploaded != value)
                {
                    NotifyPropertyChanging("smallpicuploaded");
                    _smallpicuploaded = value;
                    NotifyPropertyChanged("smallpicuploaded");
                }
            }
        }

        private bool _sounduploaded;
        [Column]
        public bool sounduploaded
        {
            get { return _sounduploaded; }
            set
            {
                if (_sounduploaded != value)
                {
                    NotifyPropertyChanging("sounduploaded");
                    _sounduploaded = value;
                    NotifyPropertyChanged("sounduploaded");
                }
            }
        }

        /// <summary>
        /// Picks the first display line by memotype: for "i" and "s" the content when non-empty,
        /// otherwise the time as month-day and 24-hour time; for "t" the content exactly as stored;
        /// for anything else an empty string.
        /// </summary>
        public string LineOne
        {
            get
            {
                if (_memotype.Equals("i"))
                {
                    string showtext = _memotime.ToString("MM-dd HH:mm") ?? "";
                    // Null and empty content both count as absent here, so the time text stays;
                    // whitespace-only content is shown as is.
                    if (_content != null && !_content.Equals(""))
                    {
                        showtext = _content;
                    }
                    return showtext;
                }
                else if (_memotype.Equals("s"))
                {
                    string showtext = _memotime.ToString("MM-dd HH:mm") ?? "";
                    if (_content != null && !_content.Equals(""))
                    {
                        showtext = _content;
                    }
                    return showtext;
                }
                else if (_memotype.Equals("t"))
                {
                    // Unlike the other branches there is no time fallback, so a text memo with
                    // null content returns null.
                    return _content;
                }
                else
                {
                    return "";
                }
            }
        }

        public string LineTwo
        {
            get
            {
                // Reuses the full year-month-day format, so an "i" or "s" memo without content
                // shows its time on both lines, once short and once full.
                return memotime_string;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying to a local means a handler removed between the null check and the call
            // cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        private void NotifyPropertyChanging(String propertyName)
        {
            // Same local-copy pattern as NotifyPropertyChanged; the DataContext subscribes here to
            // learn which memo is about to change.
            PropertyChangingEventHandler handler = PropertyChanging;
            if (null != handler)
            {
                handler(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        // Version column aids update performance.
        [Column(IsVersion = true)]
        private Binary _version;
    }
}
