/*
 * A page that adds a server connection or edits one. On navigation it applies the orientation and
 * theme settings. When a query string is present, it fills the form once from the matching server.
 * Save checks the name, then the port, then the URL; the first failure shows a message, focuses
 * that field and stops. A valid form becomes a new Servers object, which replaces the old entry in
 * place when editing or is appended otherwise. The list is then saved and the page goes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Text.RegularExpressions;
using TeldeLor.Classes;

namespace TeldeLor.Pages
{
    public partial class AddNewServer : PhoneApplicationPage
    {
        /// <summary>
        /// Set true once the form has been filled from an existing server; Save reads it to choose
        /// between replacing and appending.
        /// </summary>
        public bool IsEditing;

        public AddNewServer()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (settings.AllowLandscape)
            {
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }

            if (DataStore.IsLightTheme)
            {
                LayoutRoot.Background = null;
            }

            // Any query string switches to edit mode; "id" must match an existing server, because
            // ElementAt(0) throws on an empty result. The fields are filled once, so coming back
            // from the help page keeps the user's unsaved edits.
            if (NavigationContext.QueryString.Count > 0 && !IsEditing)
            {
                string ServerGUID = NavigationContext.QueryString["id"];
                IEnumerable<Servers> result = from items in DataStore.ConnectionDetails where items.ID.ToString() == ServerGUID select items;
                PageTitle.Text = "edit server";
                
                _DisplayName.Text = result.ElementAt(0).Name;
                // Tag keeps the original id string, because the replacement built in Save gets a
                // fresh Guid and the old entry must still be found.
                _DisplayName.Tag = ServerGUID;
                _ServerURL.Text = result.ElementAt(0).URI;
                _ServerPort.Text = result.ElementAt(0).PORT.ToString();
                _LoginName.Text = result.ElementAt(0).LOGINNAME;
                _Password.Password = result.ElementAt(0).PASSWORD;
                IsEditing = true;
            }
        }

        private void _CancelButton_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        private void _SaveButton_Click(object sender, EventArgs e)
        {
            int intPort = 0;
            // Only an integer from 1 to 65535 is a port.
            bool isPortValid = int.TryParse(_ServerPort.Text, out intPort) && intPort > 0 && intPort <= 65535;
            Servers thisServer = new Servers();
            thisServer.SELECTED = false;
            
            // Only an empty name is rejected; a name of spaces passes.
            if (_DisplayName.Text != string.Empty)
            {
                thisServer.Name = _DisplayName.Text;
            }
            else
            {
                MessageBox.Show("You must enter a name for this server");
                _DisplayName.Focus();
                return;
            }
            if (isPortValid)
            {
                // TryParse has already succeeded here. For example, "8080" is stored as 8080,
                // while "0", "70000" or "abc" reach the else branch.
                thisServer.PORT = int.Parse(_ServerPort.Text);
            }
            else
            {
                MessageBox.Show("Please enter a valid port number");
                _ServerPort.Focus();
                return;
            }

            if(IsValidURL(_ServerURL.Text))
            {
                thisServer.URI = _ServerURL.Text;
            }
            else
            {
                MessageBox.Show("Please enter a valid URL");
                _ServerURL.Focus();
                return;
            }

            thisServer.LOGINNAME = _LoginName.Text;
            thisServer.PASSWORD = _Password.Password;
            thisServer.IMAGE = "/Images/appbar.basecircle.rest.png";
            // Every save gets a new Guid, so editing a server changes its id.
            thisServer.ID = Guid.NewGuid();

            if (IsEditing)
            {
                var results = from items in DataStore.ConnectionDetails where items.ID.ToString() == _DisplayName.Tag.ToString() select items;

                // The selected state and its tick icon carry over from the entry being replaced, and
                // the replacement becomes the current server.
                if (results.ElementAt(0).SELECTED)
                {
                    thisServer.IMAGE = "/Images/accept.png";
                    thisServer.SELECTED = true;
                    DataStore.SelectedServer = thisServer;
                    // The selected server's details have just been replaced, so the connection
                    // flag is cleared.
                    Helpers.ConnectionMade = false;
                }

                // The index is found by scanning for the old id. Removing and then inserting at
                // that index keeps the list order; replacing the third entry, for example, gives
                // indexKey 2.
                int indexKey = 0;
                foreach (Servers item in DataStore.ConnectionDetails)
                {
                    if (item.ID == results.ElementAt(0).ID)
                    {
                        break;
                    }
                    indexKey++;
                }
                DataStore.ConnectionDetails.Remove(DataStore.ConnectionDetails.ElementAt(indexKey));
                DataStore.ConnectionDetails.Insert(indexKey, thisServer);
            }
            else
            {
                // The list is created here on the first add if it is still null.
                if (DataStore.ConnectionDetails == null)
                {
                    DataStore.ConnectionDetails = new System.Collections.ObjectModel.ObservableCollection<Servers>();
                }
                // With no server selected yet, the new one is selected, as ServerSelector_Tap does.
                if (!DataStore.ConnectionDetails.Any(item => item.SELECTED))
                {
                    thisServer.SELECTED = true;
                    thisServer.IMAGE = "/Images/accept.png";
                    DataStore.SelectedServer = thisServer;
                }
                DataStore.ConnectionDetails.Add(thisServer);
            }

            // Both branches save the list before returning to the previous page.
            RecentItemActions.SaveServers();
            NavigationService.GoBack();
        }

        public bool IsValidURL(string url)
        {
            return Regex.IsMatch(url, @"((https?):((//)|(\\\\))+[\w\d:#@%/;$()~_?\+-=\\\.&]*)");
        }

        private void _HelpButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // This page stays on the back stack, and IsEditing stops the form from being refilled
            // on return.
            NavigationService.Navigate(new Uri("/Pages/AddServerHelp.xaml", UriKind.RelativeOrAbsolute));
        }
    }
}
