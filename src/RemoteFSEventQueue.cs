/*
 * Provides one shared remote-side event queue that keeps FSEventQueue's behaviour, logs under its
 * own log4net logger and links to the local queue's singleton as its opposite.
 */
using log4net;
using Norvinix;

namespace Norvinix
{
    class RemoteFSEventQueue : FSEventQueue
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(RemoteFSEventQueue));

        protected override ILog Logger
        {
            get { return logger; }
        }

        /// <summary>
        /// Private so other classes cannot create more instances and must go through Instance.
        /// </summary>
        private RemoteFSEventQueue()
        {
        }

        /// <summary>
        /// Built once, when the type is first initialized.
        /// </summary>
        private static RemoteFSEventQueue sInst = new RemoteFSEventQueue();
        public static RemoteFSEventQueue Instance
        {
            get { return sInst; }
        }

        protected override FSEventQueue OppositeQueue
        {
            get { return LocalFSEventQueue.Instance; }
        }
    }
}
