using System;
using System.Windows;
using TeldeLor.Classes;
using System.IO.IsolatedStorage;

namespace TeldeLor.Classes
{
    public class AppDetails
    {
        public static string AppName
        {
            get
            {
                return "myMedia WP7";
            }

        }

        public static string AppVersion
        {
            get
            {
                string AssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                string Result = AssemblyVersion.Split('=')[1];
                Result = Result.Split(',')[0];
                return Result;
            }
        }

        /// <summary>
        /// This is the release date of the new version (This is updated too when the new version is needed)
        /// </summary>
        public string BuildDate
        {
            get
            {
                return "2 March 2012";
            }
        }
    }
}
