using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using System.Linq;
using System.Windows.Input;

namespace TeldeLor.Pages
{
    public partial class CurrentDownloads : PhoneApplicationPage
    {
        /// <summary>
        /// Rebuilt from BackgroundTransferService on every UI update. The previous set is disposed
        /// before it is replaced.
        /// </summary>
        IEnumerable<BackgroundTransferRequest> transferRequests;
        bool WaitingForExternalPower;
        bool WaitingForExternalPowerDueToBatterySaverMode;
        bool WaitingForNonVoiceBlockingNetwork;
        bool WaitingForWiFi;

        // Constructor
        public CurrentDownloads()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The waiting flags are cleared on each visit and set again by ProcessTransfer for
            // each transfer currently waiting.
            WaitingForExternalPower = false;
            WaitingForExternalPowerDueToBatterySaverMode = false;
            WaitingForNonVoiceBlockingNetwork = false;
            WaitingForWiFi = false;

            if (Classes.settings.AllowLandscape == true)
            {
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }

            // Initial check for transfer status
            InitialTansferStatusCheck();

            // Update the list of transfer requests
            UpdateUI();

        }

        private void InitialTansferStatusCheck()
        {

            UpdateRequestsList();

            // Check status of each transfer
            foreach (var transfer in transferRequests)
            {

                // Status and progress handlers are attached only here, to the requests that exist
                // when the page is navigated to.
                transfer.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                transfer.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);

                ProcessTransfer(transfer);
            }

        }

        #region Helper functions
        // Get the list of transfer requests
        private void UpdateRequestsList()
        {
            // Dispose of current requests: create a new clean request collection
            if (transferRequests != null)
            {
                foreach (BackgroundTransferRequest transferRequest in transferRequests)
                {
                    // Requests hands back new objects on each read, so the old ones are disposed
                    // before the list is replaced.
                    transferRequest.Dispose();
                }
            }
            // Load all of the transfer requests for this app (may be from other sessions)
            transferRequests = BackgroundTransferService.Requests;
        }

        // Process status updates + completed transfers
        private void UpdateUI()
        {
            // Load all of the transfer requests for this app (may be from other sessions)
            UpdateRequestsList();

            // Handle no transfers
            if (Enumerable.Count(transferRequests) > 0)
            {
                this.EmptyTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.EmptyTextBlock.Visibility = Visibility.Visible;
            }

            // Bind
            this.TransferListBox.ItemsSource = transferRequests;
        }

        // Check the transfer status
        private void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            switch (transfer.TransferStatus)
            {
                case TransferStatus.Completed:

                    // 206 (partial content) is treated as success, the same as 200.
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        // Cleanup 
                        RemoveTransferRequest(transfer.RequestId);

                        try
                        {
                            using (var isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                // The request Tag holds the file name the download is filed under.
                                string FilePathTag = transfer.Tag;

                                // A file of that name in /Shared/videos is replaced by the
                                // new download. A request seen twice finds its download moved
                                // already and deletes nothing.
                                if (isoStore.FileExists(transfer.DownloadLocation.OriginalString) && isoStore.FileExists("/Shared/videos/" + FilePathTag))
                                {
                                    isoStore.DeleteFile("/Shared/videos/" + FilePathTag);
                                }

                                // The download is moved from its DownloadLocation into
                                // /Shared/videos under the Tag name. Any failure is ignored and
                                // leaves the file where it was.
                                isoStore.MoveFile(transfer.DownloadLocation.OriginalString, "/Shared/videos/" + FilePathTag);
                            }
                        }
                        catch
                        { }
                    }
                    else
                    {
                        try
                        {
                            RemoveTransferRequest(transfer.RequestId);
                        }
                        catch { }
                    }
                    break;

                // Waiting states only set flags and do not change the transfer.
                case TransferStatus.WaitingForExternalPower:
                    WaitingForExternalPower = true;
                    break;
                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                    WaitingForExternalPowerDueToBatterySaverMode = true;
                    break;
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    WaitingForNonVoiceBlockingNetwork = true;
                    break;
                case TransferStatus.WaitingForWiFi:
                    WaitingForWiFi = true;
                    break;
            }
        }
        #endregion

        private void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            ProcessTransfer(e.Request);
            UpdateUI();
        }

        private void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            UpdateUI();
        }



        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Get the transfer ID from the button tag
            string id = ((Button)sender).Tag as string;
            RemoveTransferRequest(id);
            UpdateUI();
        }

        private void RemoveTransferRequest(string transferID)
        {
            // Use Find to retrieve the transfer request with the specified ID
            BackgroundTransferRequest transferToCancel = BackgroundTransferService.Find(transferID);
            // Any failure from Remove is ignored, including an id that Find could not resolve or
            // one already removed.
            try
            {
                // Try to remove the transfer from the background transfer service
                BackgroundTransferService.Remove(transferToCancel);
            }
            catch (Exception)
            {

            }
        }

        private void CancelAllButton_Click(object sender, EventArgs e)
        {
            // Each request is removed by id through the same path as a single cancel, then the
            // list is refreshed once.
            foreach (var request in BackgroundTransferService.Requests)
            {
                RemoveTransferRequest(request.RequestId);
            }
            UpdateUI();
        }

        private void AddBackgroundTransferButton_Click(object sender, EventArgs e)
        {
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Get the transfer ID from the image tag
            string id = ((Image)sender).Tag as string;
            RemoveTransferRequest(id);
            UpdateUI();
        }
    }
}
