// Stand-in for the control processor's console (Crestron.SimplSharp.CrestronConsole): the real one
// belongs to the processor's firmware and is not served as a package. PrintLine writes the line to
// standard output.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}
