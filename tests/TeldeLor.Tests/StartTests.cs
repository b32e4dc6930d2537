/*
 * Checks that the first launch, with nothing stored, shows a no-server message and opens the
 * add-server page with every entry field present.
 */
using System.Linq;
using System.Windows;
using StandIn;
using Xunit;

namespace TeldeLor.Tests
{
    public class StartTests : NewPhone
    {
        [Fact]
        public void FirstStartOffersToAddAServer()
        {
            // The answer is queued before launch because the message box appears during start.
            Phone.Answer(MessageBoxResult.OK);
            Phone.Launch(typeof(App).Assembly);

            Assert.Contains("No server details found", Phone.MessageBoxes.Single());
            Assert.Equal("/Pages/AddNewServer.xaml", Phone.PageUri.OriginalString);
            string screen = Phone.Screen();
            foreach (string field in new[] { "_DisplayName:", "_ServerURL:", "_ServerPort:", "_LoginName:", "_Password:" })
            {
                Assert.Contains(field, screen);
            }
        }
    }
}
