using System.Collections.Generic;

namespace VerbaPadService.Support
{
    /// <summary>
    /// The terminals checked in, kept for the life of the process.
    /// </summary>
    public static class Terminais
    {
        private static readonly HashSet<string> checkedIn = new HashSet<string>();

        /// <summary>
        /// Checks the terminal in (once) and returns how many are checked in.
        /// </summary>
        public static int CheckIn(string terminalid)
        {
            lock (checkedIn)
            {
                checkedIn.Add(terminalid ?? "");
                return checkedIn.Count;
            }
        }

        public static void Logoff(string terminalid)
        {
            lock (checkedIn)
            {
                checkedIn.Remove(terminalid ?? "");
            }
        }
    }
}
