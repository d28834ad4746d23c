// Stand-in for the maker's licence helper library, which can't be had here. It always refuses:
// every product reads as unlicensed and every key is rejected; it knows no key format and writes
// nothing.
using QAITBase;

namespace Quest.QSAuth
{
    public class QSAuthHelper
    {
        public int DaysUntilExpiry;
        public string Caption;
        public string KeyDirectory;
        public int ProductID;

        public void PopulateLicenseInfo(ref Licensing info)
        {
            info.LicenseType = LicenseOptions.loUnlicensed;
        }

        public EnterLicenseResult ApplyLicense(string key, string siteMessage)
        {
            return EnterLicenseResult.eleInvalidKey;
        }
    }
}
