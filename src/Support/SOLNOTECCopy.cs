using System.Linq;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECCopy
    {
        /// <summary>
        /// One byte per char: the chars of a serial string are the bytes 0-255.
        /// </summary>
        public static byte[] StringToBytes(string data)
        {
            return data.Select(c => (byte)c).ToArray();
        }
    }
}
