// Stand-in for the launcher's boulder file reader (part of the launcher host, not available here).
// A boulder file hands context to an adapter; in this plain form it holds one name=value a line.
using System.Collections.Generic;
using System.IO;

namespace QAITBoulder
{
    public class BoulderContext
    {
        private readonly Dictionary<string, string> FEntries = new Dictionary<string, string>();

        public void Add(string name, string value) { FEntries[name] = value; }

        /// <summary>The value of the named entry, or null when the file has none.</summary>
        public string GetContextByName(string name)
        {
            string value;
            return FEntries.TryGetValue(name, out value) ? value : null;
        }
    }

    public class BoulderClass
    {
        public readonly BoulderContext AdditionalContext = new BoulderContext();

        public static BoulderClass GetBoulderFromFile(string path)
        {
            BoulderClass bc = new BoulderClass();
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                    bc.AdditionalContext.Add(line.Substring(0, i), line.Substring(i + 1));
            }
            return bc;
        }
    }
}
