/*
 * Lists the video files stored in isolated storage under Shared/videos and plays a chosen one with
 * either the app's own player page or the system media player. Files can be deleted one at a time
 * from a context menu or several at once from the checked items. A second pivot shows the
 * background transfer requests. A completed download is moved into Shared/videos and added to
 * AllLocals, the collection bound to the file list, so it appears without reloading the page.
 * transferRequests holds the latest snapshot of the transfer service's requests, and
 * UpdateRequestsList disposes the old snapshot before taking a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Diagnostics;
using TeldeLor.Classes;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls;
using Microsoft.Phone.Tasks;
using System.Xml.Serialization;

namespace TeldeLor.Pages
{
    public partial class LocalFiles : PhoneApplicationPage
    {
        /// <summary>
        /// Rebound to the transfer list by each UpdateUI.
        /// </summary>
        private IEnumerable<BackgroundTransferRequest> transferRequests;
        /// <summary>
        /// The page's application bar, holding the delete button; it is visible only on the file
        /// pivot.
        /// </summary>
        private ApplicationBar DeleteBar;
        /// <summary>
        /// Observable, so adds from finished transfers and removes from deletions show in the list
        /// at once.
        /// </summary>
        ObservableCollection<LocalFile> AllLocals = new ObservableCollection<LocalFile>();
        public LocalFiles()
        {
            InitializeComponent();
            DeleteBar = base.ApplicationBar as ApplicationBar;
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Creates the folder on first run so the listing has a place to read and completed
                // transfers a place to land.
                if (!isf.DirectoryExists("Shared/videos"))
                {
                    isf.CreateDirectory("Shared/videos");
                }
                // GetFileNames returns bare names, so the full path is rebuilt from the folder
                // prefix for FileLocation.
                var files = isf.GetFileNames("Shared/videos/*");

                foreach (string file in files)
                {
                    LocalFile LocalToAdd = new LocalFile();

                    LocalToAdd.PrettyName = file;
                    LocalToAdd.FileLocation = "Shared/videos/" + file;

                    AllLocals.Add(LocalToAdd);

                }
            }

            _LocalFileList.ItemsSource = AllLocals;

        }

        private void _LocalFileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedItem to null below fires this handler again, and this check
            // ignores that call; the reset lets the same file be picked twice in a row.
            if (this._LocalFileList.SelectedItem != null)
            {
                var FileLocation = ((LocalFile)this._LocalFileList.SelectedItem).FileLocation;
                var FileName = ((LocalFile)this._LocalFileList.SelectedItem).PrettyName;
                this._LocalFileList.SelectedItem = null;

                // Cleared so a later OnNavigatedTo does not reselect the transfer pivot from an
                // old "pivot=1" query.
                NavigationContext.QueryString.Clear();

                if (settings.UseCustomVideoPortal)
                {
                    // Only the bare file name is passed, escaped, to the custom player page.
                    NavigationService.Navigate(new Uri(string.Format("/Pages/LocalVideoPlayer.xaml?uri={0}", Uri.EscapeDataString(FileName)), UriKind.RelativeOrAbsolute));
                }
                else
                {
                    MediaPlayerLauncher mediaPlayerLauncher = new MediaPlayerLauncher();
                    // The launcher resolves the relative "Shared/videos/..." path against isolated
                    // storage because Location is Data.
                    mediaPlayerLauncher.Media = new Uri(FileLocation, UriKind.RelativeOrAbsolute);
                    mediaPlayerLauncher.Location = MediaLocationType.Data;
                    mediaPlayerLauncher.Show();
                }

            }
        }

        private void _deletefile_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            ContextMenu cMenu = mi.Parent as ContextMenu;
            // The context menu's DataContext is the list item it was opened on.
            LocalFile lclFile = cMenu.DataContext as LocalFile;

            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A file already gone from storage is left in the list, since removal happens only
                // after a successful delete.
                if (storage.FileExists(lclFile.FileLocation))
                {
                    storage.DeleteFile(lclFile.FileLocation);
                    AllLocals.Remove(lclFile);
                }
            }



        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {

            // Taking a copy of the checked items first means removing entries from AllLocals does
            // not change the sequence being looped over.
            var SelectedItems = _LocalFileList.CheckedItems.ToList();
            try
            {
                for (int i = 0; i < SelectedItems.Count; i++)
                {
                    using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                    {

                        // An exception on any item ends the loop through the empty catch, while
                        // files deleted before it stay deleted.
                        LocalFile lclFile = SelectedItems.ElementAt(i) as LocalFile;

                        if (storage.FileExists(lclFile.FileLocation))
                        {
                            storage.DeleteFile(lclFile.FileLocation);
                            AllLocals.Remove(lclFile);
                        }
                    }
                }
            }
            catch { }


        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Landscape is allowed only when the app setting permits it.
            if (settings.AllowLandscape)
            {
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }
            if (NavigationContext.QueryString.Count > 0)
            {
                try
                {
                    // A query without a "pivot" key throws here and is ignored; only "1" selects
                    // the transfer pivot.
                    string pivotIndex = NavigationContext.QueryString["pivot"];

                    if (pivotIndex == "1")
                    {
                        this._filePivot.SelectedIndex = 1;
                    }

                }
                catch
                {
                }
            }

            // Check for existing background transfer requests.
            InitialTansferStatusCheck();

            // Update the UI.
            UpdateUI();
        }

        #region Bounce Uploads

        #region download stuff
        private void InitialTansferStatusCheck()
        {
            // The snapshot is refreshed before handlers are attached, so each request in the
            // current list gets both events and is processed once now.
            UpdateRequestsList();

            foreach (var transfer in transferRequests)
            {
                // ... and updating the UI when the status changes.
                transfer.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                transfer.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);

                //Process the transfer depending on if its in the completed state or not
                ProcessTransfer(transfer);
            }
        }

        private void UpdateRequestsList()
        {
            if (transferRequests != null)
            {
                foreach (var transferRequest in transferRequests)
                {
                    // Each old request object is disposed before the snapshot is replaced.
                    transferRequest.Dispose();
                }
            }
            transferRequests = BackgroundTransferService.Requests;
        }

        private void UpdateUI()
        {
            UpdateRequestsList();
            TransferListBox.ItemsSource = transferRequests;

            // The "nothing downloading" text shows only when the service has no requests, such as
            // after every request has been removed.
            if (transferRequests.Count() == 0)
            {
                _NothingDownloading.Visibility = Visibility.Visible;
            }
            else
            {
                _NothingDownloading.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Process this transfer. Move file if it's complete or remove it if the transfer failed.
        /// </summary>
        /// <param name="transfer"></param>
        private void ProcessTransfer(BackgroundTransferRequest transfer)
        {

            // Only Completed is handled; requests in any other state are left for later status
            // events.
            switch (transfer.TransferStatus)
            {

                // If the transfer has been completed, copy the file to the local isolated storage.
                case TransferStatus.Completed:
                    // If the status code of a completed transfer is 200 or 206, the
                    // transfer was successful
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        // The request is removed before the move, so if the move throws, the
                        // request is already gone and the file stays at its download location.
                        RemoveTransferRequest(transfer.RequestId);


                        try
                        {
                            // Move the file from the transfer location to the local storage root directory
                            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                            {

                                // The request's Tag carries the file name used under
                                // Shared/videos.
                                string fileName = transfer.Tag;

                                // A file of that name in Shared/videos is replaced by the new
                                // download, and keeps its one entry in the list. A request seen
                                // twice finds its download moved already and deletes nothing.
                                if (isoStore.FileExists(transfer.DownloadLocation.OriginalString) && isoStore.FileExists("Shared/videos/" + fileName))
                                    isoStore.DeleteFile("Shared/videos/" + fileName);

                                isoStore.MoveFile(transfer.DownloadLocation.OriginalString, "/Shared/videos/" + fileName);

                                LocalFile LocalToAdd = new LocalFile();

                                LocalToAdd.PrettyName = fileName;
                                LocalToAdd.FileLocation = "Shared/videos/" + fileName;

                                // Skips adding when an entry with the same path exists, so a
                                // replaced download keeps a single list row.
                                if (!AllLocals.Any(l => l.FileLocation == LocalToAdd.FileLocation))
                                    AllLocals.Add(LocalToAdd);

                            }
                        }

                        catch (Exception ex)
                        {
                        }
                    }
                    else
                    {
                        // A completed request with any other status code, such as 404, is dropped
                        // and nothing is moved.
                        try
                        {
                            // Transfer failed. Remove the request.
                            RemoveTransferRequest(transfer.RequestId);
                        }
                        catch (Exception ex) { }
                    }
                    break;
            }
        }

        /// <summary>
        /// Check for the transfer completion only when the transfer status has
        /// changed to Completed or Unknown. The transfer status will never be Unknown
        /// so we don't check for it. 
        /// </summary>
        /// <param name="sender">The transfer in question.</param>
        /// <param name="e">The event arguments.</param>
        private void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            // Each status change is processed and then the list is rebound, so a finished download
            // vanishes from the transfers and shows among the files.
            ProcessTransfer(e.Request);
            UpdateUI();
        }

        private void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            // Every progress event fetches a fresh snapshot and rebinds the list, so its bound
            // progress values stay current.
            UpdateUI();
        }

        /// <summary>
        /// Event handler for a download cancellation.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // The button's Tag holds the request ID of the row it sits in.
            string requestId = (sender as Button).Tag as string;
            RemoveTransferRequest(requestId);
            UpdateUI();
        }

        private void RemoveTransferRequest(string transferID)
        {
            // Use Find to retrieve the transfer with the same ID.
            BackgroundTransferRequest transferToRemove = BackgroundTransferService.Find(transferID);

            // Remove the transfer from the background transfer service.
            try
            {
                // Any exception from Remove, such as for an ID that is already removed, is
                // swallowed, so removing the same ID twice does nothing more.
                BackgroundTransferService.Remove(transferToRemove);
            }
            catch (Exception e) { }
        }

        private void CancelAllButton_Click(object sender, EventArgs e)
        {
            // Every request the service holds is removed by ID through the same path as a single
            // cancel, and the UI is rebound once at the end.
            foreach (BackgroundTransferRequest transferToRemove in BackgroundTransferService.Requests)
            {
                RemoveTransferRequest(transferToRemove.RequestId);
            }

            UpdateUI();
        }

        private void AddBackgroundTransferButton_Click(object sender, EventArgs e)
        {
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The image acts as a cancel button, and its Tag carries the request ID.
            string requestId = (sender as Image).Tag as string;
            RemoveTransferRequest(requestId);
            UpdateUI();
        }
        #endregion
        #endregion

        private void _filePivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Pivot index 0 is the file list; any other pivot hides the delete bar.
            if (_filePivot.SelectedIndex != 0)
            {
                DeleteBar.IsVisible = false;
            }
            else
            {
                DeleteBar.IsVisible = true;
            }
        }


    }
}
