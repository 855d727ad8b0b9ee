using System.ComponentModel;

namespace LongXCopy
{
    /// <summary>
    /// How a tree copy hands back its events: through SynchronizationObject (eg the form) when it is
    /// set, else on the copying thread.
    /// </summary>
    public class LTreeXCopy
    {
        public ISynchronizeInvoke SynchronizationObject;
    }
}
