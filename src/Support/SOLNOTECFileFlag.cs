/*
 * Polls for a file every three seconds and raises onChanged only when its existence changes. isSet
 * starts false, so the first check in Start raises onChanged(true) at once if the file already
 * exists, and raises nothing if it does not.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Watches the flag file folder/name.lic; a relative folder is taken from the current
    /// directory. isSet while the file exists.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public const int cCheckSeconds = 3;

        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public bool isSet { get; private set; }

        readonly string path;
        SOLNOTECPolling polling;

        public SOLNOTECFileFlag(string folder, string name)
        {
            // The folder is resolved once here, so a later change of the current directory does
            // not move the watched path.
            path = Path.Combine(Path.GetFullPath(folder), name + ".lic");
        }

        public void Start()
        {
            // Checking before polling begins makes isSet correct as soon as Start returns, not
            // three seconds later.
            check();
            polling = new SOLNOTECPolling();
            polling.onException = (message, ex) => onException?.Invoke(message, ex);
            polling.onTimedout = check;
            polling.Start(cCheckSeconds);
        }

        void check()
        {
            var found = File.Exists(path);
            // An unchanged result returns early, so repeated checks of a present file raise
            // nothing.
            if (found == isSet) return;
            isSet = found;
            onChanged?.Invoke(found);
        }

        public void Dispose()
        {
            // polling is null when Start was never called, which the null-conditional covers.
            polling?.Dispose();
        }
    }
}
