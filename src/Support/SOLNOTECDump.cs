using System;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECDump
    {
        /// <summary>
        /// The label, the byte count and the bytes in hex, e.g. "Tx<2> CA-35".
        /// </summary>
        public static string Hex(string label, byte[] data)
        {
            if (data == null) return $"{label} null";
            return $"{label}<{data.Length}> {BitConverter.ToString(data)}";
        }
    }
}
