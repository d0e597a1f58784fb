/*
 * Raises events so that each subscriber runs on the thread its target needs.
 */
using System;
using System.ComponentModel;

namespace SpiderLibrary.Utilities
{
    static class Threading
    {
        public static void SafeInvoke<T>(EventHandler<T> handler, object sender, T e) where T : EventArgs
        {
            if (handler != null)
                foreach (EventHandler<T> h in handler.GetInvocationList())
                {
                    var syncInvoke = h.Target as ISynchronizeInvoke;
                    // A handler whose target is an ISynchronizeInvoke object reporting
                    // InvokeRequired, such as a WinForms control, runs through Invoke, which
                    // blocks the raising thread until the handler returns. Any other handler runs
                    // directly on the raising thread. A null handler raises nothing.
                    if (syncInvoke != null && syncInvoke.InvokeRequired)
                        syncInvoke.Invoke(h, new object[] { sender, e });
                    else
                        h(sender, e);
                }
        }

        public static void SafeInvoke(EventHandler handler, object sender)
        {
            if (handler != null)
                foreach (EventHandler h in handler.GetInvocationList())
                {
                    var syncInvoke = h.Target as ISynchronizeInvoke;
                    if (syncInvoke != null && syncInvoke.InvokeRequired)
                        syncInvoke.Invoke(h, new object[] { sender, null });
                    else
                        h(sender, null);
                }
        }
    }
}
