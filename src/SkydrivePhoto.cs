/*
 * Holds one SkyDrive file as a bindable item with ID, Description, PhotoUrl, Subtitle and Title.
 * Each setter raises PropertyChanged only when the new value differs from the stored one, so
 * reassigning the same values from a repeated listing causes no UI update.
 */
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace CloudNotes
{
    public class SkydrivePhoto : INotifyPropertyChanged
    {
        /// <summary>
        /// ID and Description start as empty strings, while PhotoUrl, Subtitle and Title start as
        /// null until assigned.
        /// </summary>
        private string _id = string.Empty;
        public string ID
        {
            get
            {
                return this._id;
            }
            set
            {
                // Uses string value equality, so assigning an equal string held in another object
                // raises nothing.
                if (this._id != value)
                {
                    this._id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private string _description = string.Empty;
        public string Description
        {
            get
            {
                return this._description;
            }
            set
            {
                if (this._description != value)
                {
                    this._description = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }

        private string _photoUrl;
        public string PhotoUrl
        {
            get
            {
                return this._photoUrl;
            }
            set
            {
                if (value != this._photoUrl)
                {
                    this._photoUrl = value;
                    NotifyPropertyChanged("PhotoUrl");
                }
            }
        }

        private string _subtitle;
        public string Subtitle
        {
            get
            {
                return this._subtitle;
            }
            set
            {
                if (value != this._subtitle)
                {
                    this._subtitle = value;
                    NotifyPropertyChanged("Subtitle");
                }
            }
        }

        private string _title;
        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                if (value != this._title)
                {
                    this._title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Checks the event for subscribers first, so an instance with no bindings raises nothing.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
