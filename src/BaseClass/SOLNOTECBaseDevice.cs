/*
 * Abstract base that every driver device derives from: identity strings that start empty rather
 * than null, availability and initialization flags, and callbacks for console lines and
 * exceptions.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device as a driver hands it out.
    /// </summary>
    public abstract class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
        public string ID { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
