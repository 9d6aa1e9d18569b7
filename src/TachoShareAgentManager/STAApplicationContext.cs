/*
 * Keeps the manager and view alive for the message loop. The manager is created and initialised
 * first, then the view is built on it and subscribed to its status and error events.
 */
using System.Windows.Forms;

namespace TachoShareAgentManager
{
    public class STAApplicationContext : ApplicationContext
    {
        private ViewManager viewManager;

        private TachoShareManager serviceManager;

        public STAApplicationContext()
        {
            serviceManager = new TachoShareManager();

            serviceManager.Initialise();
            viewManager = new ViewManager(serviceManager);
            serviceManager.OnStatusChange += viewManager.OnStatusChange;
            serviceManager.OnError += viewManager.OnError;
        }

        protected override void Dispose(bool disposing)
        { 
            serviceManager = null;
            viewManager = null;
        }
    }
}
