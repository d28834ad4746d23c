// Stand-in for the launcher: loads the adapter and calls its three jobs as the launcher would.
using System;
using System.Xml;
using QAITBase;

namespace KXExample
{
    public static class Launcher
    {
        public static int Main(string[] args)
        {
            KXAdapter.KXAdapterClass adapter = new KXAdapter.KXAdapterClass();
            // With the single argument describe, prints the XML that the adapter builds for the
            // launcher.
            if (args.Length == 1 && args[0] == "describe")
            {
                Console.WriteLine(((IQAITAdapter)adapter).Describe());
            }
            else if ((args.Length == 4 || args.Length == 5 || args.Length == 6 && args[4] == "--boulder") && args[0] == "execute")
            {
                // Four arguments give an empty command line, five make the fifth the command line,
                // and six need --boulder as the fifth so that the sixth is the boulder file; for
                // example, execute ORA kxplsql topic topic=x runs feature topic with command line
                // topic=x.
                Params p = new Params { PlatformCode = args[1], ProgramName = args[2], FeatureName = args[3] };
                if (args.Length == 6)
                    p.BoulderPath = args[5];
                else
                    p.CommandLine = args.Length == 5 ? args[4] : string.Empty;
                Console.WriteLine(((IQAITAdapter)adapter).Execute(p));
            }
            else if (args.Length == 4 && args[0] == "license")
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(adapter.Describe());
                // The name goes straight into the XPath, so a program listed under several
                // platforms matches its first Program element in document order.
                XmlElement node = (XmlElement)doc.SelectSingleNode("//Program[@name='" + args[1] + "']");
                if (node == null)
                {
                    Console.WriteLine(args[1] + " is not installed");
                    return 1;
                }
                Program program = new Program(node.GetAttribute("name"), new Version(node.GetAttribute("version")));
                program.DisplayName = node.GetAttribute("displayName");
                program.InstallationLocation = node.GetAttribute("installationLocation");
                Licensing details;
                Console.WriteLine(((IQAITLicense2)adapter).EnterLicense(program, args[2], args[3], out details));
                // The licence type is printed only when the adapter hands back details.
                if (details != null)
                    Console.WriteLine(details.LicenseType);
            }
            else
            {
                // Exit code 2 marks bad usage, 1 a program missing from the description, and 0
                // success.
                Console.WriteLine("usage: Example.exe describe | execute PLATFORM PROGRAM FEATURE [--boulder FILE | COMMANDLINE] | license PROGRAM KEY SITEMESSAGE");
                return 2;
            }
            return 0;
        }
    }
}
