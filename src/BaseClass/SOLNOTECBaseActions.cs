using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a driver: the callbacks a host program sets, and the link and unit state the
    /// driver keeps.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onBegin;
        public Action onEnd;

        public bool isLinked { get; protected set; }
        public bool isCentigrade { get; protected set; }

        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
