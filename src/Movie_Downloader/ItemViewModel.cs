/*
 * Holds the display and selection data for one row of a bound list and tells bindings when any of
 * it changes. Each public property wraps a private field. Its setter calls NotifyPropertyChanged
 * with the property's own name, and only when the new value differs, so bound controls refresh
 * once per real change. The scan pages fill LineOne, LineTwo, LineThree, MovieID, ID and
 * BackgroundColor for each server row before adding the item to the shared ServerItems list.
 */
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;

namespace Movie_Downloader
{
    public class ItemViewModel : INotifyPropertyChanged
    {
        //Fields
        private long _maximum;
        private long _value;
        private string _pagename;
        private string _downloadthumb;
        private string _downloadProgress;
        private string _downloadtitle;
        private int _id;
        private string _movieid;
        private string _movietype;
        private string _lineOne;
        private string _lineTwo;
        private string _lineThree;
        private string _backgroundcolor;
        private WriteableBitmap _pagepicture;

        ~ItemViewModel()
        {
        }

        //Properties
        public long Maximum
        {
            get { return _maximum; }
            set
            {
                // Setting a value equal to the current one returns without raising the event.
                // Assigning the same number twice notifies bindings only once.
                if (value != _maximum)
                {
                    _maximum = value;
                    NotifyPropertyChanged("Maximum");
                }
            }
        }

        public long Value
        {
            get { return _value; }
            set
            {
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        public string PageName
        {
            get { return _pagename; }
            set
            {
                // Strings are compared with the string equality operator, so equal text in a
                // different string object raises nothing. Null and empty count as different
                // values.
                if (value != _pagename)
                {
                    _pagename = value;
                    NotifyPropertyChanged("PageName");
                }
            }
        }

        public string DownloadThumb
        {
            get { return _downloadthumb; }
            set
            {
                if (value != _downloadthumb)
                {
                    _downloadthumb = value;
                    NotifyPropertyChanged("DownloadThumb");
                }
            }
        }

        public string DownloadProgress
        {
            get { return _downloadProgress; }
            set
            {
                if (value != _downloadProgress)
                {
                    _downloadProgress = value;
                    NotifyPropertyChanged("DownloadProgress");
                }
            }
        }

        public string DownloadTitle
        {
            get { return _downloadtitle; }
            set
            {
                if (value != _downloadtitle)
                {
                    _downloadtitle = value;
                    NotifyPropertyChanged("DownloadTitle");
                }
            }
        }

        /// <summary>
        /// The scan pages set this to the count of ServerItems just before adding the item, so it
        /// equals the item's zero-based position in that list. For example, the third row added
        /// gets 2.
        /// </summary>
        public int ID
        {
            get { return _id; }
            set
            {
                if (value != _id)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        /// <summary>
        /// The scan pages store here the full link text read for a server row, not a number.
        /// </summary>
        public string MovieID
        {
            get { return _movieid; }
            set
            {
                if (value != _movieid)
                {
                    _movieid = value;
                    NotifyPropertyChanged("MovieID");
                }
            }
        }

        public string MovieType
        {
            get { return _movietype; }
            set
            {
                if (value != _movietype)
                {
                    _movietype = value;
                    NotifyPropertyChanged("MovieType");
                }
            }
        }

        public string LineOne
        {
            get { return _lineOne; }
            set
            {
                if (value != _lineOne)
                {
                    _lineOne = value;
                    NotifyPropertyChanged("LineOne");
                }
            }
        }

        public string LineTwo
        {
            get { return _lineTwo; }
            set
            {
                if (value != _lineTwo)
                {
                    _lineTwo = value;
                    NotifyPropertyChanged("LineTwo");
                }
            }
        }

        /// <summary>
        /// The scan pages store here a favicon request address built from the server host.
        /// </summary>
        public string LineThree
        {
            get { return _lineThree; }
            set
            {
                if (value != _lineThree)
                {
                    _lineThree = value;
                    NotifyPropertyChanged("LineThree");
                }
            }
        }

        /// <summary>
        /// Holds a color name as text. The scan pages alternate between two gray names by list
        /// position.
        /// </summary>
        public string BackgroundColor
        {
            get { return _backgroundcolor; }
            set
            {
                if (value != _backgroundcolor)
                {
                    _backgroundcolor = value;
                    NotifyPropertyChanged("BackgroundColor");
                }
            }
        }

        public WriteableBitmap PagePicture
        {
            get
            {
                return _pagepicture;
            }
            set
            {
                // The bitmap is compared by reference. Assigning the same object again raises
                // nothing, while a different object with equal pixels still notifies.
                if (value != _pagepicture)
                {
                    _pagepicture = value;
                    NotifyPropertyChanged("PagePicture");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The name passed must match the property's exact spelling, or bound controls will not
        /// refresh that value.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, and this check skips the raise instead
            // of throwing.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
