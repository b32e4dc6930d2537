/*
 * Keeps the XNA framework dispatcher updated from the UI thread. The constructor runs one update
 * at once, and a timer repeats it every 333333 ticks while the application service runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Xna.Framework;

namespace TeldeLor.Classes
{
    public class XNAFrameworkDispatcherService : IApplicationService
    {
        private DispatcherTimer frameworkDispatcherTimer;

        public XNAFrameworkDispatcherService()
        {
            frameworkDispatcherTimer = new DispatcherTimer();
            // A tick is 100 ns, so 333333 ticks is about 33.3 ms, or roughly 30 updates a second.
            frameworkDispatcherTimer.Interval = TimeSpan.FromTicks(333333);
            frameworkDispatcherTimer.Tick += frameworkDispatcherTimer_Tick;
            FrameworkDispatcher.Update();
        }

        void frameworkDispatcherTimer_Tick(object sender, EventArgs e)
        {
            FrameworkDispatcher.Update();
        }

        /// <summary>
        /// The timer only runs between StartService and StopService, so no updates are pumped
        /// before the service is started.
        /// </summary>
        void IApplicationService.StartService(ApplicationServiceContext context)
        {
            this.frameworkDispatcherTimer.Start();
        }

        void IApplicationService.StopService()
        {
            this.frameworkDispatcherTimer.Stop();
        }
    }
}
