/*
 * Exposes installed helper programs to a host through the QAITBase adapter and license interfaces,
 * reading where each one lives from the Windows registry. Describe builds the host's program list
 * by calling AddProgram once per content folder. AddProgram resolves the folder and version from
 * the registry, attaches license data from QSAuthHelper, and registers three features. Execute
 * maps the host's platform, program and feature strings back to a content folder and command-line
 * arguments, then starts KXpert.exe. EnterLicense applies a key and, when it succeeds, rereads the
 * license state through the same helper set-up used during Describe.
 */
using System;
using System.Security.AccessControl;
using System.IO;

using System.Runtime.InteropServices;
using System.Diagnostics;

using Raize.CodeSiteLogging;
//Knowledge xpert
using Quest.QSAuth;

namespace KXAdapter

{
    /// <summary>
    /// Holds no state of its own: every call recomputes paths, versions and license data from the
    /// registry and the file system.
    /// </summary>
    public class KXAdapterClass : QAITBase.IQAITAdapter, QAITBase.IQAITLicense2
    {
        public KXAdapterClass()
        {

        }

        /// <summary>
        /// Builds the launch target from the platform and program names, then appends a message or
        /// topic switch. For example, platform "MSS" with feature "topic" and file name "abc" gives
        /// Parameters "ss.rev -t \"ABC\"".
        /// </summary>
        private KXExecute GetExecuteParams(QAITBase.IParams LaunchParams)
        {
            string platform = LaunchParams.Platform();
            string prog = LaunchParams.ProgramOrService();
            //"Launch", "instantmessage", "topic"
            string feature = LaunchParams.Feature();
            KXExecute ke = new KXExecute();
            // Only ORA needs the program name to choose between two folders. MSS, UDB and ZOS each
            // map to one folder, and UDB and ZOS share the DB2 folder but differ in the .rev file.
            // An unmatched platform, or an ORA program other than the two listed, leaves
            // InstallLoc null.
            if (platform.Equals("ORA", StringComparison.CurrentCultureIgnoreCase))
            {
                if (prog.Equals("kxoraadm", StringComparison.CurrentCultureIgnoreCase))
                {
                    ke.InstallLoc = GetInstallLocation("ORADM");
                    ke.Parameters = "oradm.rev";
                }
                else if (prog.Equals("kxplsql", StringComparison.CurrentCultureIgnoreCase))
                {
                    ke.InstallLoc = GetInstallLocation("PLSQL");
                    ke.Parameters = "plsql.rev";
                }
            }
            else if (platform.Equals("MSS", StringComparison.CurrentCultureIgnoreCase))
            {
                ke.InstallLoc = GetInstallLocation("SS");
                ke.Parameters = "ss.rev";
            }
            else if (platform.Equals("UDB", StringComparison.CurrentCultureIgnoreCase))
            {
                ke.InstallLoc = GetInstallLocation("DB2");
                ke.Parameters = "db2udb.rev";
            }
            else if (platform.Equals("ZOS", StringComparison.CurrentCultureIgnoreCase))
            {
                ke.InstallLoc = GetInstallLocation("DB2");
                ke.Parameters = "db2zos.rev";
            }

            // Feature names are compared without regard to case. "Launch", or any other name, adds
            // no switch.
            if (feature.Equals("instantmessage", StringComparison.CurrentCultureIgnoreCase))
            {
                string filename = GetFilename(LaunchParams);
                if (!String.IsNullOrEmpty(filename))
                {
                    // The file name is upper-cased and wrapped in double quotes so that a name
                    // containing spaces reaches the launched program as one argument.
                    ke.Parameters += " -m \"" + filename.ToUpper() + "\"";
                }
            }
            else if (feature.Equals("topic", StringComparison.CurrentCultureIgnoreCase))
            {
                string filename = GetFilename(LaunchParams);
                CodeSite.Send("topic", filename);
                if (!String.IsNullOrEmpty(filename))
                {
                    ke.Parameters += " -t \"" + filename.ToUpper() + "\"";
                    CodeSite.Send(ke.Parameters);
                }
            }
            return ke;
        }

        /// <summary>
        /// Prefers the named "filename" context value from the boulder file. Otherwise it falls
        /// back to the text after the last '=' of the command line.
        /// </summary>
        private static string GetFilename(QAITBase.IParams LaunchParams)
        {
            string filename;
            if (LaunchParams.BoulderFileValid())
            {
                QAITBoulder.BoulderClass bc = QAITBoulder.BoulderClass.GetBoulderFromFile(LaunchParams.Boulderfile());
                filename = bc.AdditionalContext.GetContextByName("filename").ToString();
            }
            else
            {
                string cl = LaunchParams.Commandline();
                CodeSite.Send("Command Line", cl);
                // With no '=' in the command line, LastIndexOf returns -1, the start index becomes
                // 0, and the whole command line is taken as the file name.
                filename = cl.Substring(cl.LastIndexOf('=') + 1);
            }
            return filename;
        }

        /// <summary>
        /// An empty or null InstallLoc means no registered folder matched or the content folder is
        /// missing. The host is then told the program is no longer installed instead of being
        /// started.
        /// </summary>
        public QAITBase.ExecuteResult Execute(QAITBase.IParams LaunchParams)
        {
            KXExecute ke = this.GetExecuteParams(LaunchParams);
            // Process.Start does not wait, so erExecuted means only that the launch was issued.
            if (!String.IsNullOrEmpty(ke.InstallLoc))
            {
                Process.Start(System.IO.Path.Combine(ke.InstallLoc, "KXpert.exe"), ke.Parameters);
                return QAITBase.ExecuteResult.erExecuted;
            }
            else
            {
                return QAITBase.ExecuteResult.erProgramNoLongerInstalled;
            }
        }

        /// <summary>
        /// Returns the same fixed GUID on every call. AddNewFeature stamps it on each feature so
        /// the host can route those features back to this adapter.
        /// </summary>
        public Guid GetAdaptorGUID()
        {
            return new System.Guid("{e4d6d8e2-e4f4-4a1b-b40c-1d7c51acc8d6}");

        }

        /// <summary>
        /// Accepts either a folder that contains KXpert.exe or the full path of an existing file.
        /// In the second case the ref argument is rewritten to the folder, so the caller's variable
        /// changes.
        /// </summary>
        private bool IsKXInstalled(ref string kxPath)
        {
            if (File.Exists(System.IO.Path.Combine(kxPath, "KXpert.exe")))
                return true;
            else if (File.Exists(kxPath))
            {
                // Reached only when kxPath names an existing file rather than a folder holding
                // KXpert.exe. Dropping the last 11 characters, the length of "KXpert.exe" plus one
                // separator, leaves the folder without its trailing backslash: "C:\KX\KXpert.exe"
                // becomes "C:\KX".
                kxPath = kxPath.Substring(0, kxPath.Length - 11);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the "Version" value of the per-folder App Paths subkey, or an empty string when
        /// the subkey or value is absent. The using block closes the key on both paths.
        /// </summary>
        private string GetVersion(string subkeyname)
        {
            using (Microsoft.Win32.RegistryKey appkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\KXPert.exe" + "\\" + subkeyname))
            {
                // Checking for a null value first avoids calling ToString on a missing value.
                if (appkey == null || appkey.GetValue("Version") == null)
                {
                    return String.Empty;
                }
                return appkey.GetValue("Version").ToString();
            }
        }

        /// <summary>
        /// Tries three sources in order: the subkey's "Path" value, the default value of the parent
        /// App Paths key, and then a fixed folder under Program Files. The result is returned only
        /// if KXpert.exe is found there and a subfolder named after subkeyname exists beneath it.
        /// </summary>
        private string GetInstallLocation(string subkeyname)
        {
            Microsoft.Win32.RegistryKey appkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\KXPert.exe" + "\\" + subkeyname);
            if (appkey == null)
            {
                return String.Empty;
            }

            // Convert.ToString turns a missing (null) value into an empty string, which the next
            // check treats as "not set".
            string installLoc = Convert.ToString(appkey.GetValue("Path"));
            appkey.Close();
            if (String.IsNullOrEmpty(installLoc))
            {
                using (Microsoft.Win32.RegistryKey kxkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\KXPert.exe"))
                {
                    installLoc = Convert.ToString(kxkey.GetValue(String.Empty));
                }
            }
            if (String.IsNullOrEmpty(installLoc))
            {
                // The hard-coded folder ends with a backslash. Path.Combine then appends
                // "KXpert.exe" or the subfolder name without adding another separator.
                installLoc = "C:\\PROGRAM FILES\\EXAMPLE VENDOR\\KNOWLEDGE XPERT\\";
            }
            // Clearing installLoc here makes the following directory test look for subkeyname
            // relative to the current directory, not under the install folder.
            if (!IsKXInstalled(ref installLoc))
            {
                installLoc = String.Empty;
            }
            // Even when KXpert.exe exists, the location counts only if this content folder is
            // present. AddProgram and Execute both rely on this to skip programs whose content is
            // not installed.
            if (Directory.Exists(System.IO.Path.Combine(installLoc, subkeyname)))
            {
                return installLoc;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Wraps PopulateLicenseInfo in CodeSite enter and exit markers. The finally block logs the
        /// exit even if license lookup throws.
        /// </summary>
        private QAITBase.Licensing CheckLicense(QAITBase.Program prog)
        {
            try
            {
                CodeSite.EnterMethod("CheckLicense");
                QAITBase.Licensing LicenseInfo = new QAITBase.Licensing();
                PopulateLicenseInfo(LicenseInfo, prog);
                return LicenseInfo;
            }
            finally
            {
                CodeSite.ExitMethod("CheckLicense");
            }
        }

        /// <summary>
        /// Registers one program under platformcode, and under secondplatformcode too when that is
        /// not empty. It does nothing when the content folder is missing. A missing registry
        /// version becomes 0.0.
        /// </summary>
        private void AddProgram(QAITBase.AdapterDescribe d, string foldername, string progname, string displayname, string platformcode, string secondplatformcode)
        {

            try
            {

                CodeSite.EnterMethod("AddProgram");
                Version version;
                string installLoc = GetInstallLocation(foldername);

                string ver = GetVersion(foldername);
                // new Version throws on a string it cannot parse. That ends the method without
                // registering the program, although the finally block still logs the exit.
                if (!String.IsNullOrEmpty(ver))
                {
                    version = new Version(ver);
                }
                else
                {
                    version = new Version(0, 0);
                }
                CodeSite.Send("installLoc", installLoc);
                CodeSite.Send("progname", progname);
                // Repeats the content-folder test already made inside GetInstallLocation. An empty
                // installLoc fails it unless a matching folder exists in the current directory.
                if (Directory.Exists(System.IO.Path.Combine(installLoc, foldername)))
                {
                    CodeSite.Send("DirectoryExists", System.IO.Path.Combine(installLoc, foldername));
                    QAITBase.Platform platform = d.Platforms[platformcode];
                    QAITBase.Program program = platform.Programs.Add(progname, version);
                    program.DisplayName = displayname;
                    program.InstallationLocation = installLoc;
                    program.InstallerComponentName = progname;
                    program.DefaultFeature = "Launch";
                    // LicensingInfo must be set before the AddNewFeature calls below, because each
                    // feature copies its license type from it.
                    program.LicensingInfo = CheckLicense(program);
                    CodeSite.Send("LicenseType", program.LicensingInfo.LicenseType.ToString());
                    AddNewFeature(program, "Launch");
                    AddNewFeature(program, "instantmessage");
                    AddNewFeature(program, "topic");
                    // The same program object is added to the second platform, so both platform
                    // lists share one set of features and license data.
                    if (!String.IsNullOrEmpty(secondplatformcode))
                    {
                        platform = d.Platforms[secondplatformcode];
                        platform.Programs.Add(program);
                    }
                }
            }
            finally
            {

                CodeSite.ExitMethod("AddProgram");
            }

        }

        /// <summary>
        /// Adds a feature tied to this adapter's GUID and copies the program's license type onto
        /// it. An unknown type is shown as licensed.
        /// </summary>
        private void AddNewFeature(QAITBase.Program prog, string FeatureName)
        {
            QAITBase.Feature feat;
            feat = prog.Features.Add(FeatureName, this.GetAdaptorGUID());
            CodeSite.Send("Feature added", feat.DisplayName);
            // PopulateLicenseInfo already turns loUnknown into loLicensed, so this branch matters
            // only if LicensingInfo came from elsewhere.
            if (prog.LicensingInfo.LicenseType == QAITBase.LicenseOptions.loUnknown)
            {
                feat.Licensed = QAITBase.LicenseOptions.loLicensed;
            }
            else
            {
                feat.Licensed = prog.LicensingInfo.LicenseType;
            }

        }

        /// <summary>
        /// Sets up a CodeSite log file under the user's local application data before any logging
        /// in this call. It then builds and returns the XML description of all detected programs.
        /// </summary>
        public string Describe()
        {
            // The destination is assigned to the static CodeSite.Destination, so logging from
            // Execute and EnterLicense also goes to this file once Describe has run in the same
            // process.
            var destination = new Raize.CodeSiteLogging.CodeSiteDestination();
            string LogDirectory = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                               @"Example Vendor\KX");
            Directory.CreateDirectory(LogDirectory);
            destination.LogFile.FilePath = LogDirectory;
            destination.LogFile.FileName = "KXlog.csl";
            destination.LogFile.Active = true;
            CodeSite.Destination = destination;
            try
            {
                CodeSite.EnterMethod("Describe");
                QAITBase.AdapterDescribe d = new QAITBase.AdapterDescribe();
                // Each call pairs a content folder name with the program name that GetKXProgram
                // switches on. The two lists must use the same program names.
                AddProgram(d, "ORADM", "kxoraadm", "Knowledge Xpert for Oracle Admin", "ORA", string.Empty);
                AddProgram(d, "PLSQL", "kxplsql", "Knowledge Xpert for PL/SQL", "ORA", string.Empty);
                AddProgram(d, "SS", "kxmss", "Knowledge Xpert for SQL Server", "MSS", string.Empty);
                // The DB2 program is listed under both UDB and ZOS. This matches GetExecuteParams,
                // which sends both platforms to the DB2 folder.
                AddProgram(d, "DB2", "kxdb2", "Knowledge Xpert for DB2", "UDB", "ZOS");

                return d.XML;
            }
            finally
            {

                CodeSite.ExitMethod("Describe");
            }

        }

        /// <summary>
        /// Maps a program name to its licensing product number and content folder. An unknown name
        /// leaves ProductID at 0 and ContentFolder null.
        /// </summary>
        private KXProgram GetKXProgram(QAITBase.Program prog)
        {
            KXProgram kxp = new KXProgram();

            // The comparison is case-sensitive. The program must carry one of the exact names
            // registered in Describe.
            switch (prog.ProgramName)
            {

                case "kxoraadm":
                    kxp.ProductID = 38;
                    kxp.ContentFolder = "ORADM";
                    break;
                case "kxplsql":
                    kxp.ProductID = 37;
                    kxp.ContentFolder = "PLSQL";
                    break;
                case "kxmss":
                    kxp.ProductID = 52;
                    kxp.ContentFolder = "SS";
                    break;
                case "kxdb2":
                    kxp.ProductID = 51;
                    kxp.ContentFolder = "DB2";
                    break;

            }

            return kxp;
        }

        /// <summary>
        /// Looks for the key file first in the given content folder, then in a shared folder under
        /// common application data. If neither holds it, it returns the content folder, so a new
        /// key will be written there. For product 38 the file looked for is "QSAuthorize38.key".
        /// </summary>
        private string GetKeyDirectory(string InstallLoc, int prodid)
        {
            string KeyDirectory = InstallLoc;
            string keyfile = "QSAuthorize" + prodid.ToString() + ".key";
            // Path.Combine is used so that the key directory may or may not end with a separator.
            if (!File.Exists(System.IO.Path.Combine(KeyDirectory, keyfile)))
            {
                KeyDirectory = System.IO.Path.Combine(
                   System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Example Vendor\Example Central");
                if (!File.Exists(System.IO.Path.Combine(KeyDirectory, keyfile)))
                {
                    return InstallLoc;
                }
            }
            return KeyDirectory;
        }

        /// <summary>
        /// Configures a license helper for one program with its product number, its dialog caption
        /// and the directory where its key file is found.
        /// </summary>
        private QSAuthHelper CreateAuthHelper(QAITBase.Program prog)
        {

            try
            {

                CodeSite.EnterMethod("CreateAuthHelper");
                KXProgram kxp = this.GetKXProgram(prog);
                CodeSite.Send("kxp Content Folder", kxp.ContentFolder.ToString());
                QSAuthHelper helper = new QSAuthHelper();
                // Sets the helper's expiry window to 30 days.
                helper.DaysUntilExpiry = 30;
                helper.Caption = "Enter key for " + prog.DisplayName;
                // The key search starts in the program's content folder, for example the install
                // folder plus "SS".
                helper.KeyDirectory = this.GetKeyDirectory(System.IO.Path.Combine(prog.InstallationLocation, kxp.ContentFolder), kxp.ProductID);
                helper.ProductID = kxp.ProductID;
                return helper;
            }
            finally
            {

                CodeSite.ExitMethod("CreateAuthHelper");
            }
        }

        /// <summary>
        /// Fills the caller's Licensing object in place through a new helper. An unknown license
        /// type is reported as licensed, so the host never receives loUnknown from this method.
        /// </summary>
        private void PopulateLicenseInfo(QAITBase.Licensing LicenseInfo, QAITBase.Program prog)
        {
            try
            {
                CodeSite.EnterMethod("PopulateLicenseInfo");
                QSAuthHelper helper = this.CreateAuthHelper(prog);
                CodeSite.Send("Display Name", prog.DisplayName);
                helper.PopulateLicenseInfo(ref LicenseInfo);
                if (LicenseInfo.LicenseType == QAITBase.LicenseOptions.loUnknown)
                {
                    LicenseInfo.LicenseType = QAITBase.LicenseOptions.loLicensed;

                }
                CodeSite.Send("helper KeyDirectory", helper.KeyDirectory);
            }
            finally
            {
                CodeSite.ExitMethod("PopulateLicenseInfo");
            }
        }



        /// <summary>
        /// Builds a fresh helper for the program so that the key is applied against the same key
        /// directory and product number that license checks use.
        /// </summary>
        private QAITBase.EnterLicenseResult ApplyLicense(QAITBase.Program prog, string key, string siteMessage)
        {
            QSAuthHelper helper = this.CreateAuthHelper(prog);
            return helper.ApplyLicense(key, siteMessage);

        }

        /// <summary>
        /// licDetails stays null unless the key is accepted. The caller should test the result
        /// before using it.
        /// </summary>
        public QAITBase.EnterLicenseResult EnterLicense(QAITBase.Program program, string key, string siteMessage, out QAITBase.Licensing licDetails)
        {

            licDetails = null;
            QAITBase.EnterLicenseResult result = this.ApplyLicense(program, key, siteMessage);
            // License details are read again after a successful apply, so they reflect the newly
            // stored key.
            if (result == QAITBase.EnterLicenseResult.eleOk)
            {
                licDetails = new QAITBase.Licensing();
                this.PopulateLicenseInfo(licDetails, program);


            }

            return result;
        }





    }
    /// <summary>
    /// Value holder filled by GetKXProgram and read by CreateAuthHelper.
    /// </summary>
    public class KXProgram
    {
        private int FProductID;
        private string FContentFolder;

        public int ProductID
        {
            get { return FProductID; }
            set { FProductID = value; }

        }

        public string ContentFolder
        {
            get { return FContentFolder; }
            set { FContentFolder = value; }
        }
    }
    /// <summary>
    /// Value holder filled by GetExecuteParams and consumed by Execute. InstallLoc is the folder
    /// holding KXpert.exe, and Parameters is the full argument string.
    /// </summary>
    public class KXExecute
    {
        private string FParameters;
        public string Parameters
        {
            get { return FParameters; }
            set { FParameters = value; }
        }
        private string FInstallLoc;
        public string InstallLoc
        {
            get { return FInstallLoc; }
            set { FInstallLoc = value; }
        }
    }
}
