/*
 * Builds the landscape main menu from the selected media server. On load the page sends a request
 * to the server root with the stored credentials. Only when that reply succeeds does it ask the
 * media library for its top-level listing in DIDL-Lite form, and each container in that listing
 * becomes an entry bound to _MainMenu. Both replies arrive on background threads, so UI changes go
 * through the dispatcher. Tapping an entry opens BrowsePage for that container.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Xml.Linq;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TeldeLor.Classes;

namespace TeldeLor
{
    public partial class LandscapeMenu : PhoneApplicationPage
    {
        /// <summary>
        /// Filled on the response thread, then set as _MainMenu's ItemsSource on the UI thread.
        /// </summary>
        ObservableCollection<BramevelFolders> MenuItems;
        /// <summary>
        /// The same request object comes back to the callback through AsyncState.
        /// </summary>
        HttpWebRequest GetLogin;
        public LandscapeMenu()
        {
            InitializeComponent();
            Loaded+=LandscapeMenu_Loaded;
            // Registers this page as Helpers.myParent, which RecentItemControl uses to navigate.
            Helpers.myParent = this;
            // TiltEffect then gives TextBlock elements the tilt response to touch as well.
            TiltEffect.TiltableItems.Add(typeof(TextBlock));
        }
        #region ForCategories
        void LandscapeMenu_Loaded(object sender, RoutedEventArgs e)
        {
            DataStore.thisPage = this;
            try
            {
                // The address is the server URI and port joined by a colon. The reply to this root
                // request is never read; only its success lets the browse request start.
                GetLogin = (HttpWebRequest)HttpWebRequest.Create(String.Format("{0}:{1}", DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT));
                GetLogin.Credentials = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);
                // An exception while creating or starting the request is reported, and the menu
                // then stays empty.
                GetLogin.BeginGetResponse(new AsyncCallback(ReadLoginCallback), GetLogin);
            }
            catch
            {
                MessageBox.Show("error");
            }
        }

        /// <summary>
        /// Runs on a background thread. If EndGetResponse throws WebException, for example on an
        /// HTTP error status, an error is shown on the UI thread and no browse request is sent.
        /// </summary>
        private void ReadLoginCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);

                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(String.Format("{0}:{1}/medialib/browse?format=didlite", DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT));
                    req.Credentials = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);
                    req.BeginGetResponse(new AsyncCallback(ReadMenuCallback), req);
                    // ConnectionMade is set and the menu is made hit-testable as soon as the root
                    // request succeeds, before the menu listing arrives.
                    Helpers.ConnectionMade = true;
                    this.Dispatcher.BeginInvoke(() =>
                        {
                            _MainMenu.IsHitTestVisible = true;
                        });
                }
            }
            catch (System.Net.WebException)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show("error");
                });
            }
        }

        /// <summary>
        /// Parses the browse reply. Any exception here, including a failed request or text that is
        /// not XML, shows one error message on the UI thread and leaves the menu without items.
        /// </summary>
        private void ReadMenuCallback(IAsyncResult asynchronousResult) 
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);

                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    string resultString = streamReader.ReadToEnd();
                    XDocument xmlDoc = XDocument.Parse(resultString);
                    // Names in the reply must be matched with these namespaces; without them
                    // Descendants finds no containers at all.
                    XNamespace dc = "http://purl.org/dc/elements/1.1/";
                    XNamespace didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";

                    IEnumerable<XElement> Containers = xmlDoc.Descendants(didl + "container");
                    MenuItems=new ObservableCollection<BramevelFolders>();

                   
                    // Each DIDL-Lite container becomes one folder: the dc:title text is the Name
                    // and the id attribute is the ID. A container missing either throws
                    // NullReferenceException, which is reported like a reply that is no XML.
                    foreach (XElement entry in Containers)
                    {

                        BramevelFolders menu = new BramevelFolders();
                        menu.Name = entry.Element(dc + "title").Value;
                        menu.ID = entry.Attribute("id").Value;
                        MenuItems.Add(menu);

                    }
                    
                    // ItemsSource may only be set on the UI thread, so the assignment goes through
                    // the dispatcher.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        _MainMenu.ItemsSource = MenuItems;
                        _MainMenu.IsHitTestVisible = true;
                    });
                }
            }
            catch(Exception)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show("error");
                });
            }
        }
        #endregion
       

        private void _RecentTap_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // The tapped Grid's DataContext is the BramevelFolders entry. The name is URL-encoded
            // for the query string, but the id is inserted as it is.
            BramevelFolders Folder = (sender as Grid).DataContext as BramevelFolders;
            NavigationService.Navigate(new Uri(String.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", Folder.ID, HttpUtility.UrlEncode(Folder.Name)), UriKind.Relative));
        }

   
    }
}
