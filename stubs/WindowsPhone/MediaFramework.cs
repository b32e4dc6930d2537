// Stand-in for the Silverlight Media Framework (Microsoft.SilverlightMediaFramework.*): the player holds its playlist.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities.Metadata;

namespace Microsoft.SilverlightMediaFramework.Core
{
    public class SMFPlayer : Control
    {
        public ObservableCollection<PlaylistItem> Playlist { get; } = new ObservableCollection<PlaylistItem>();

        public PlaylistItem CurrentPlaylistItem { get; private set; }

        /// <summary>
        /// This only records the item as current, whereas the Silverlight Media Framework's player
        /// also opens that item's media for playback.
        /// </summary>
        public void GoToPlaylistItem(PlaylistItem item)
        {
            CurrentPlaylistItem = item;
        }
    }
}

namespace Microsoft.SilverlightMediaFramework.Core.Media
{
    public class PlaylistItem
    {
        public Uri MediaSource { get; set; }
        public string Title { get; set; }
        public DeliveryMethods DeliveryMethod { get; set; }
        public MetadataCollection CustomMetadata { get; set; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Primitives
{
    public enum DeliveryMethods
    {
        NotSpecified,
        ProgressiveDownload,
        AdaptiveStreaming
    }
}

namespace Microsoft.SilverlightMediaFramework.Utilities.Metadata
{
    public class MetadataCollection : ObservableCollection<MetadataItem>
    {
    }

    public class MetadataItem
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }
}
