// Stand-in for the launcher's interface assembly (part of the launcher host, not available here):
// the interfaces that the launcher calls an adapter through, the parameters it hands in, and the
// description that an adapter returns to it as XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace QAITBase
{
    public enum ExecuteResult { erExecuted, erProgramNoLongerInstalled }

    public enum EnterLicenseResult { eleOk, eleInvalidKey }

    public enum LicenseOptions { loUnknown, loLicensed, loUnlicensed }

    public interface IQAITAdapter
    {
        string Describe();
        ExecuteResult Execute(IParams LaunchParams);
        Guid GetAdaptorGUID();
    }

    public interface IQAITLicense2
    {
        EnterLicenseResult EnterLicense(Program program, string key, string siteMessage, out Licensing licDetails);
    }

    public interface IParams
    {
        string Platform();
        string ProgramOrService();
        string Feature();
        bool BoulderFileValid();
        string Boulderfile();
        string Commandline();
    }

    /// <summary>The parameters as the launcher hands them in: a boulder file or a command line.</summary>
    public class Params : IParams
    {
        public string PlatformCode, ProgramName, FeatureName, BoulderPath, CommandLine;

        public string Platform() { return PlatformCode; }
        public string ProgramOrService() { return ProgramName; }
        public string Feature() { return FeatureName; }
        public bool BoulderFileValid() { return File.Exists(BoulderPath); }
        public string Boulderfile() { return BoulderPath; }
        public string Commandline() { return CommandLine; }
    }

    public class Licensing
    {
        public LicenseOptions LicenseType;
    }

    public class Feature
    {
        public string DisplayName;
        public Guid AdapterGUID;
        public LicenseOptions Licensed;
    }

    public class FeatureCollection : List<Feature>
    {
        public Feature Add(string name, Guid adapterGUID)
        {
            Feature feature = new Feature { DisplayName = name, AdapterGUID = adapterGUID };
            Add(feature);
            return feature;
        }
    }

    public class Program
    {
        public readonly string ProgramName;
        public readonly Version Version;
        public string DisplayName, InstallationLocation, InstallerComponentName, DefaultFeature;
        public Licensing LicensingInfo;
        public readonly FeatureCollection Features = new FeatureCollection();

        public Program(string programName, Version version)
        {
            ProgramName = programName;
            Version = version;
        }
    }

    public class ProgramCollection : List<Program>
    {
        public Program Add(string name, Version version)
        {
            Program program = new Program(name, version);
            Add(program);
            return program;
        }
    }

    public class Platform
    {
        public readonly string Code;
        public readonly ProgramCollection Programs = new ProgramCollection();

        public Platform(string code) { Code = code; }
    }

    public class PlatformCollection : List<Platform>
    {
        /// <summary>The platform with this code, made on first use.</summary>
        public Platform this[string code]
        {
            get
            {
                Platform platform = Find(p => p.Code == code);
                if (platform == null)
                {
                    platform = new Platform(code);
                    Add(platform);
                }
                return platform;
            }
        }
    }

    public class AdapterDescribe
    {
        public readonly PlatformCollection Platforms = new PlatformCollection();

        public string XML
        {
            get
            {
                StringWriter text = new StringWriter();
                using (XmlWriter w = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                {
                    w.WriteStartElement("AdapterDescribe");
                    foreach (Platform platform in Platforms)
                    {
                        w.WriteStartElement("Platform");
                        w.WriteAttributeString("code", platform.Code);
                        foreach (Program program in platform.Programs)
                        {
                            w.WriteStartElement("Program");
                            w.WriteAttributeString("name", program.ProgramName);
                            w.WriteAttributeString("version", program.Version.ToString());
                            w.WriteAttributeString("displayName", program.DisplayName);
                            w.WriteAttributeString("installationLocation", program.InstallationLocation);
                            w.WriteAttributeString("installerComponentName", program.InstallerComponentName);
                            w.WriteAttributeString("defaultFeature", program.DefaultFeature);
                            w.WriteAttributeString("licenseType", program.LicensingInfo.LicenseType.ToString());
                            foreach (Feature feature in program.Features)
                            {
                                w.WriteStartElement("Feature");
                                w.WriteAttributeString("name", feature.DisplayName);
                                w.WriteAttributeString("adapterGUID", feature.AdapterGUID.ToString());
                                w.WriteAttributeString("licensed", feature.Licensed.ToString());
                                w.WriteEndElement();
                            }
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                return text.ToString();
            }
        }
    }
}
