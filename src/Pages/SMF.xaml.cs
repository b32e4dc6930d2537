/*
 * Plays a single media item from the uri and name passed in the query string. The URL is rebased
 * onto the selected server, wrapped in a playlist item with one custom metadata entry, inserted at
 * the front of the page's playlist and started. When the query string holds no values, both stay
 * empty and the media source becomes the selected server's address with its port.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities.Metadata;
using TeldeLor.Classes;


namespace TeldeLor.Pages
{
    public partial class SMF : PhoneApplicationPage
    {
        public SMF()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string URI = string.Empty;
            string Name = string.Empty;

            if (NavigationContext.QueryString.Count > 0)
            {
                // If either key is missing, a debug issue is posted and the page navigates back
                // without building a playlist.
                try
                {
                    URI = NavigationContext.QueryString["uri"];
                    Name = NavigationContext.QueryString["name"];
                }
                catch
                {

                    MessageShow.PostDebugIssue("error with querystring", NavigationContext.QueryString.ToString());
                    NavigationService.GoBack();
                    return;
                }

            }

            PlaylistItem pi = new PlaylistItem();
            // Absolute kind requires the rebased URL to carry a scheme, which comes from the
            // selected server's URI.
            pi.MediaSource = new Uri(Helpers.GetProperURL(URI), UriKind.Absolute);
            pi.Title = Name;
            pi.DeliveryMethod = DeliveryMethods.NotSpecified;

             //Create a MetadataCollection
            MetadataCollection mc = new MetadataCollection();

            //Add the item to the collection
            pi.CustomMetadata = mc;


            

           
                //Create a MetadataItem
                MetadataItem mi = new MetadataItem();
                mi.Key = "test";
                mi.Value = "Is a Test";
                mc.Add(mi);

          

            // Inserting at index 0 and then selecting the item starts playback with it even if the
            // playlist already had entries.
            _NewPlaylist.Playlist.Insert(0, pi);
            _NewPlaylist.GoToPlaylistItem(pi);


        }


    }
}
