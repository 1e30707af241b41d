// Stand-in of the authentication server client's log: lines go to the host's output.
using System;

namespace com.cydalix.pinsafe
{
    public static class Debug
    {
        public static bool Verbose { get { return SwivelSettings.Flag("Verbose"); } }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void WriteDebug(string message)
        {
            if (Verbose) {
                WriteLine(message);
            }
        }
    }
}
