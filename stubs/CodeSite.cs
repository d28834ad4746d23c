// Stand-in for the Raize CodeSite logging library, which no package registry serves: a small
// working replacement that appends one line a call to the destination's log file while that file
// is active, and does nothing while there is no destination.
using System;
using System.IO;

namespace Raize.CodeSiteLogging
{
    public class CodeSiteLogFile
    {
        public string FilePath;
        public string FileName;
        public bool Active;
    }

    public class CodeSiteDestination
    {
        public readonly CodeSiteLogFile LogFile = new CodeSiteLogFile();
    }

    public static class CodeSite
    {
        public static CodeSiteDestination Destination;

        public static void EnterMethod(string name) { Write("Enter " + name); }

        public static void ExitMethod(string name) { Write("Exit " + name); }

        public static void Send(string msg) { Write(msg); }

        public static void Send(string msg, string value) { Write(msg + " = " + value); }

        private static void Write(string line)
        {
            if (Destination == null || !Destination.LogFile.Active)
                return;
            File.AppendAllText(Path.Combine(Destination.LogFile.FilePath, Destination.LogFile.FileName),
                DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }
    }
}
