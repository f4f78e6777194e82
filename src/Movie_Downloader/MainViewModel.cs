/*
 * Holds the state a data-bound phone UI reads. That state is six observable lists plus a set of
 * string and int properties for featured entries, thumbnails, the current movie and ad visibility.
 * Every property setter stores the new value and raises PropertyChanged through
 * NotifyPropertyChanged, but only when the value differs from the stored one. The constructor must
 * run before LoadData, because LoadData adds to the collections it creates. LoadData fills
 * MenuItems with four fixed entries and SiteItems with six entries, each carrying an image read
 * from an embedded resource, then sets IsDataLoaded; each call appends another full set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System;
using System.IO;

namespace Movie_Downloader
{
    public class MainViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Backing fields for the three ad visibility properties. Unlike the other string fields
        /// they have no initializer, so their getters return null until something assigns them.
        /// </summary>
        string _adsvisible,_MicrosoftAdsVisible,_AdduplexVisible;

        /// <summary>
        /// Any exception while creating the collections is swallowed, so a failure part-way would
        /// leave the later collections null and make LoadData throw on them.
        /// </summary>
        public MainViewModel()
        {
            try
            {
                this.MenuItems = new ObservableCollection<ItemViewModel>();
                this.SiteItems = new ObservableCollection<ItemViewModel>();
                this.ServerItems = new ObservableCollection<ItemViewModel>();
                this.DownloadingItems = new ObservableCollection<ItemViewModel>();
                this.DownloadedItems = new ObservableCollection<ItemViewModel>();
                this.RecentItems = new ObservableCollection<ItemViewModel>();
            }
            catch { }
        }
        /// <summary>
        /// The finalizer empties each collection; a null collection or any other exception here is
        /// swallowed, since a finalizer that throws would bring down the process.
        /// </summary>
        ~MainViewModel()
        {
            try
            {
                this.MenuItems.Clear();
                this.SiteItems.Clear();
                this.ServerItems.Clear();
                this.DownloadedItems.Clear();
                this.DownloadingItems.Clear();
                this.RecentItems.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Private setters fix the collection instances after construction, so bound views keep
        /// observing the same objects and learn of changes only through their add, remove and clear
        /// notifications.
        /// </summary>
        public ObservableCollection<ItemViewModel> MenuItems { get; private set; }
        public ObservableCollection<ItemViewModel> SiteItems { get; private set; }
        public ObservableCollection<ItemViewModel> ServerItems { get; private set; }
        public ObservableCollection<ItemViewModel> DownloadingItems { get; private set; }
        public ObservableCollection<ItemViewModel> DownloadedItems { get; private set; }
        public ObservableCollection<ItemViewModel> RecentItems { get; private set; }

        /// <summary>
        /// Starts with fixed text, so a binding shows that text until the setter assigns something
        /// else.
        /// </summary>
        private string _sampleProperty = "Sample Runtime Property Value";
        public string SampleProperty
        {
            get
            {
                return _sampleProperty;
            }
            set
            {
                // String != compares contents, so assigning equal text leaves the field alone and
                // raises no event; every setter in this class follows the same check-then-notify
                // rule.
                if (value != _sampleProperty)
                {
                    _sampleProperty = value;
                    NotifyPropertyChanged("SampleProperty");
                }
            }
        }
        /// <summary>
        /// Starts at -1 and keeps that value until a caller assigns an ID.
        /// </summary>
        private int _selectedmovieid = -1;
        public int SelectedMovieID
        {
            get
            {
                return _selectedmovieid;
            }
            set
            {
                if (value != _selectedmovieid)
                {
                    _selectedmovieid = value;
                    NotifyPropertyChanged("SelectedMovieID");
                }
            }
        }
        /// <summary>
        /// Starts empty rather than null, so bound text shows blank until a status is set.
        /// </summary>
        string _mediastatus = string.Empty;
        public string MediaStatus
        {
            get 
            {
                return _mediastatus;
            }
            set
            {
                if (value != _mediastatus)
                {
                    _mediastatus = value;
                    NotifyPropertyChanged("MediaStatus");
                }
            }
        }

        #region main page
        /// <summary>
        /// Backing fields for the six featured entries; they start empty rather than null.
        /// </summary>
        string _feature1 = string.Empty;
        string _feature2 = string.Empty;
        string _feature3 = string.Empty;
        string _feature4 = string.Empty;
        string _feature5 = string.Empty;
        string _feature6 = string.Empty;
        /// <summary>
        /// The string passed to NotifyPropertyChanged must be the public property name (Featured1),
        /// not the field name (_feature1); a mismatch would leave bindings on this property without
        /// updates.
        /// </summary>
        public string Featured1
        {
            get
            {
                return _feature1;
            }
            set
            {
                if (value != _feature1)
                {
                    _feature1 = value;
                    NotifyPropertyChanged("Featured1");
                }
            }
        }
        public string Featured2
        {
            get
            {
                return _feature2;
            }
            set
            {
                if (value != _feature2)
                {
                    _feature2 = value;
                    NotifyPropertyChanged("Featured2");
                }
            }
        }
        public string Featured3
        {
            get
            {
                return _feature3;
            }
            set
            {
                if (value != _feature3)
                {
                    _feature3 = value;
                    NotifyPropertyChanged("Featured3");
                }
            }
        }
        public string Featured4
        {
            get
            {
                return _feature4;
            }
            set
            {
                if (value != _feature4)
                {
                    _feature4 = value;
                    NotifyPropertyChanged("Featured4");
                }
            }
        }
        public string Featured5
        {
            get
            {
                return _feature5;
            }
            set
            {
                if (value != _feature5)
                {
                    _feature5 = value;
                    NotifyPropertyChanged("Featured5");
                }
            }
        }
        public string Featured6
        {
            get
            {
                return _feature6;
            }
            set
            {
                if (value != _feature6)
                {
                    _feature6 = value;
                    NotifyPropertyChanged("Featured6");
                }
            }
        }

        /// <summary>
        /// Backing fields for the six featured links, also starting empty; they follow the same
        /// name rule, raising FeaturedLinkN rather than the field name.
        /// </summary>
        string _featurelink1 = string.Empty;
        string _featurelink2 = string.Empty;
        string _featurelink3 = string.Empty;
        string _featurelink4 = string.Empty;
        string _featurelink5 = string.Empty;
        string _featurelink6 = string.Empty;

        public string FeaturedLink1
        {
            get
            {
                return _featurelink1;
            }
            set
            {
                if (value != _featurelink1)
                {
                    _featurelink1 = value;
                    NotifyPropertyChanged("FeaturedLink1");
                }
            }
        }
        public string FeaturedLink2
        {
            get
            {
                return _featurelink2;
            }
            set
            {
                if (value != _featurelink2)
                {
                    _featurelink2 = value;
                    NotifyPropertyChanged("FeaturedLink2");
                }
            }
        }
        public string FeaturedLink3
        {
            get
            {
                return _featurelink3;
            }
            set
            {
                if (value != _featurelink3)
                {
                    _featurelink3 = value;
                    NotifyPropertyChanged("FeaturedLink3");
                }
            }
        }
        public string FeaturedLink4
        {
            get
            {
                return _featurelink4;
            }
            set
            {
                if (value != _featurelink4)
                {
                    _featurelink4 = value;
                    NotifyPropertyChanged("FeaturedLink4");
                }
            }
        }
        public string FeaturedLink5
        {
            get
            {
                return _featurelink5;
            }
            set
            {
                if (value != _featurelink5)
                {
                    _featurelink5 = value;
                    NotifyPropertyChanged("FeaturedLink5");
                }
            }
        }
        public string FeaturedLink6
        {
            get
            {
                return _featurelink6;
            }
            set
            {
                if (value != _featurelink6)
                {
                    _featurelink6 = value;
                    NotifyPropertyChanged("FeaturedLink6");
                }
            }
        }
        #endregion
        /// <summary>
        /// Empty until assigned, like the movie fields below it.
        /// </summary>
        string _solarthumb = string.Empty;
        public string SolarThumb
        {
            get
            {
                return _solarthumb;
            }
            set
            {
                if (value != _solarthumb)
                {
                    _solarthumb = value;
                    NotifyPropertyChanged("SolarThumb");
                }
            }
        }


        /// <summary>
        /// The thumbnail is stored as a string, not an image object, so the bound view is left to
        /// turn the text into a picture.
        /// </summary>
        string _moviethumb = string.Empty;
        public string MovieThumb
        {
            get
            {
                return _moviethumb;
            }
            set
            {
                if (value != _moviethumb)
                {
                    _moviethumb = value;
                    NotifyPropertyChanged("MovieThumb");
                }
            }
        }

        /// <summary>
        /// Stored and compared as plain text; nothing here checks that it is a well-formed address.
        /// </summary>
        string _movielink = string.Empty;
        public string MovieLink
        {
            get
            {
                return _movielink;
            }
            set
            {
                if (value != _movielink)
                {
                    _movielink = value;
                    NotifyPropertyChanged("MovieLink");
                }
            }
        }
        /// <summary>
        /// Same check-then-notify pattern; setting an identical title raises no event.
        /// </summary>
        string _movietitle = string.Empty;
        public string MovieTitle
        {
            get 
            {
                return _movietitle;
            }
            set
            {
                if (value != _movietitle)
                {
                    _movietitle = value;
                    NotifyPropertyChanged("MovieTitle");
                }
            }
        }
        /// <summary>
        /// Free text; no set of allowed values is enforced here.
        /// </summary>
        string _movietype = string.Empty;
        public string MovieType
        {
            get
            {
                return _movietype;
            }
            set
            {
                if (value != _movietype)
                {
                    _movietype = value;
                    NotifyPropertyChanged("MovieType");
                }
            }
        }
        /// <summary>
        /// Visibility is carried as a string rather than a bool or Visibility value, and is null
        /// until first set, so null and empty are different stored states.
        /// </summary>
        public string AdsVisible
        {
            get
            {
                return _adsvisible;
            }
            set
            {
                if (value != _adsvisible)
                {
                    _adsvisible = value;
                    NotifyPropertyChanged("AdsVisible");
                }
            }
        }

        public string MicrosoftAdsVisible
        {
            get
            {
                return _MicrosoftAdsVisible;
            }
            set
            {
                if (value != _MicrosoftAdsVisible)
                {
                    _MicrosoftAdsVisible = value;
                    NotifyPropertyChanged("MicrosoftAdsVisible");
                }
            }
        }
        public string AdduplexVisible
        {
            get
            {
                return _AdduplexVisible;
            }
            set
            {
                if (value != _AdduplexVisible)
                {
                    _AdduplexVisible = value;
                    NotifyPropertyChanged("AdduplexVisible");
                }
            }
        }
        /// <summary>
        /// Becomes true only on the last line of LoadData; if an image load throws part-way, it
        /// stays false while the entries added so far remain in the lists.
        /// </summary>
        public bool IsDataLoaded
        {
            get;
            private set;
        }
        /// <summary>
        /// Builds the menu and site lists from fixed values. Calling it twice appends duplicates,
        /// because nothing here clears the lists first.
        /// </summary>
        public void LoadData()
        {
            // IDs do not follow list position: the third entry (help) has ID 3 and the fourth
            // (feedback) has ID 2, so MenuItems[2].ID == 3 and lookups must go by ID, not index.
            this.MenuItems.Add(new ItemViewModel() { LineOne = "my downloads", LineTwo = "manage downloading/downloaded videos", ID = 0 });
            this.MenuItems.Add(new ItemViewModel() { LineOne = "history", LineTwo = "movies that you watched recently", ID = 1 });
            this.MenuItems.Add(new ItemViewModel() { LineOne = "help", LineTwo = "a video tutorial showing how to use this app", ID = 3 });
            this.MenuItems.Add(new ItemViewModel() { LineOne = "feedback", LineTwo = "help us to improve the app by your comments", ID = 2 });
            // A relative URI of the form assemblyname;component/path names a resource packed into
            // that assembly; if the resource cannot be found, reading streamInfo.Stream fails and
            // LoadData stops before IsDataLoaded is set.
            string uriString = "Movie Downloader;component/images/solarmovie.eu.png";
            var streamInfo = Application.GetResourceStream(new Uri(uriString, UriKind.Relative));
            var bitmap = new BitmapImage();
           // The bitmap is decoded from the still-open stream, and the WriteableBitmap is built
           // from it before the stream is closed; closing earlier would leave nothing to decode.
           bitmap.SetSource(streamInfo.Stream);
            var picture = new WriteableBitmap(bitmap);
            // Close and Dispose release the same stream; the second call is harmless and simply
            // repeats the release.
            streamInfo.Stream.Close();
            streamInfo.Stream.Dispose();
           // Site entries put the display name in LineOne and the site address in LineTwo. Unlike
           // the menu, their IDs match list position, 0 through 5.
           this.SiteItems.Add(new ItemViewModel() {LineOne="SOLARMOVIE",LineTwo="http://www.solarmovie.eu",PagePicture=picture,ID=0});

           // Each later site repeats the same steps: open the resource, decode, wrap, close the
           // stream, then add the entry.
           uriString = "Movie Downloader;component/images/movie25.png";
            streamInfo = Application.GetResourceStream(new Uri(uriString, UriKind.Relative));
            bitmap = new BitmapImage();
            bitmap.SetSource(streamInfo.Stream);
            picture = new WriteableBitmap(bitmap);
            streamInfo.Stream.Close();
            streamInfo.Stream.Dispose();
            this.SiteItems.Add(new ItemViewModel() { LineOne = "MOVIE25", LineTwo = "http://www.movie25.com", PagePicture = picture, ID = 1 });

            uriString = "Movie Downloader;component/images/1channel.png";
            streamInfo = Application.GetResourceStream(new Uri(uriString, UriKind.Relative));
            bitmap = new BitmapImage();
            bitmap.SetSource(streamInfo.Stream);
            picture = new WriteableBitmap(bitmap);
            streamInfo.Stream.Close();
            streamInfo.Stream.Dispose();
            this.SiteItems.Add(new ItemViewModel() { LineOne = "1CHANNEL", LineTwo = "http://www.1channel.ch", PagePicture = picture, ID = 2 });

            uriString = "Movie Downloader;component/images/tubeplus.png";
            streamInfo = Application.GetResourceStream(new Uri(uriString, UriKind.Relative));
            bitmap = new BitmapImage();
            bitmap.SetSource(streamInfo.Stream);
            picture = new WriteableBitmap(bitmap);
            streamInfo.Stream.Close();
            streamInfo.Stream.Dispose();
            this.SiteItems.Add(new ItemViewModel() { LineOne = "TUBEPLUS", LineTwo = "http://www.tubeplus.me", PagePicture = picture, ID = 3 });

            uriString = "Movie Downloader;component/images/movie2k.png";
            streamInfo = Application.GetResourceStream(new Uri(uriString, UriKind.Relative));
            bitmap = new BitmapImage();
            bitmap.SetSource(streamInfo.Stream);
            picture = new WriteableBitmap(bitmap);
            streamInfo.Stream.Close();
            streamInfo.Stream.Dispose();
            this.SiteItems.Add(new ItemViewModel() { LineOne = "MOVIE2K", LineTwo = "http://www.movie2k.to", PagePicture = picture, ID = 4 });

            uriString = "Movie Downloader;component/images/projectfreetv.png";
            streamInfo = Application.GetResourceStream(new Uri(uriString, UriKind.Relative));
            bitmap = new BitmapImage();
            bitmap.SetSource(streamInfo.Stream);
            picture = new WriteableBitmap(bitmap);
            streamInfo.Stream.Close();
            streamInfo.Stream.Dispose();
            // The last site entry, with ID 5; the list now holds six entries in ID order.
            this.SiteItems.Add(new ItemViewModel() { LineOne = "PROJECT FREE TV", LineTwo = "http://www.free-tv-video-online.me", PagePicture = picture, ID = 5});
            // Marks loading complete only after all six images have loaded without throwing.
            this.IsDataLoaded = true;
        }
        /// <summary>
        /// Raised by every property setter in this class through NotifyPropertyChanged, carrying
        /// the public property name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged synchronously on the caller's thread with the given name. Copying
        /// the delegate to a local first means a handler removed between the null check and the
        /// call cannot turn the call into a null dereference.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
