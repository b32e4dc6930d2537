/*
 * Lets the app report an error by email. It asks on the UI thread with an OK/Cancel box, and only
 * on OK opens a prefilled compose screen with the app version and the given title in the subject
 * and the given text as the body.
 */
using System;
using System.Windows;
using Microsoft.Phone.Tasks;

namespace TeldeLor.Classes
{
    public class MessageShow
    {
        public static void PostDebugIssue(string errortitle, string textmessage)
        {
            // This is queued on the UI dispatcher, so callers on any thread can use it. The method
            // returns before the prompt appears.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (MessageBox.Show("send error details via email?", "oops, something went wrong", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    EmailComposeTask emailComposeTask = new EmailComposeTask();

                    emailComposeTask.To = "support@mediaclient.example";
                    emailComposeTask.Subject = String.Format("{0} bramevel client bug report - {1}", AppDetails.AppVersion, errortitle);
                    emailComposeTask.Body = textmessage;

                    emailComposeTask.Show();
                }
            });
        }
    }
}
