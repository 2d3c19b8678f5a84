/*
 * Holds one album's text fields and its photos for data binding. ID, Title, AlbumPicture and
 * Description each start as an empty string rather than null, and their setters raise
 * PropertyChanged only when the new value differs. Photos is created once in the constructor and
 * has a private setter, so it is never null and callers change its contents rather than replace
 * it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CloudNotes
{
    public class SkydriveAlbum : INotifyPropertyChanged
    {
        public SkydriveAlbum()
        {
            Photos = new ObservableCollection<SkydrivePhoto>();
        }

        public ObservableCollection<SkydrivePhoto> Photos { get; private set; }

        #region Entity properties

        private string _id = String.Empty;
        public string ID
        {
            get
            {
                return _id;
            }
            set
            {
                // String inequality compares contents ordinally, so assigning an equal string
                // raises nothing, while assigning null over the empty default does raise a change.
                if (_id != value)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private string _title = String.Empty;
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        private string _albumPicture = String.Empty;
        public string AlbumPicture
        {
            get
            {
                return _albumPicture;
            }
            set
            {
                if (_albumPicture != value)
                {
                    _albumPicture = value;
                    NotifyPropertyChanged("AlbumPicture");
                }
            }
        }

        private string _description = String.Empty;
        /// <summary>
        /// Gets or sets a value for Description
        /// </summary>
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }


        #endregion



        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify Entity that a property has been changed.
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
