/*
 * Keeps app-wide options as static properties, so the whole process shares one copy; nothing here
 * loads or saves them, so each starts at its type default until other code sets it.
 */
using System;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Info;
using System.Windows;

namespace TeldeLor.Classes
{
    public class settings
    {
        public static bool UseCustomVideoPortal {get; set;}

        private static bool m_RunsUnderLock;
        public static bool RunsUnderLock
        {     
            get
            {

                return m_RunsUnderLock;
            }
            set
            {
                // The backing field is written only when the value changes, which gives the same
                // result as a plain assignment.
                if (m_RunsUnderLock != value)
                {
                    m_RunsUnderLock = value;
                }
            }
        }
        public static bool IsComingBack{get;set;}

        public static bool DownloadMusicArt { get; set; }

        public static bool DownloadTVArt {get; set;}

        public static bool DownloadMovieArt {get; set;}

        public static bool TileArt {get; set;}

        /// <summary>
        /// This is an int, not a bool, and no range is enforced here.
        /// </summary>
        public static int IsBuffer { get; set; }

        public static bool ForceGUID { get; set; }

        /// <summary>
        /// This is null until assigned.
        /// </summary>
        public static string ProfileGUID { get; set; }

        /// <summary>
        /// This starts at TimeSpan.Zero, and nothing here keeps it in step with BufferIndex.
        /// </summary>
        public static TimeSpan BufferTime { get; set; }
        public static int BufferIndex { get; set; }
        public static bool RecentTileType { get; set; }
        public static bool AllowLandscape { get; set; }

        public static bool DownloadBattery { get; set; }
        public static bool Download3g { get; set; }
        public static bool AVibe { get; set; }
    }
}
