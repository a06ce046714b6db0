namespace SOLNOTEC.License
{
    /// <summary>
    /// Licence and flag folders, relative to the program's folder, and the fixed parts of entry names.
    /// </summary>
    public static class SOLNOTECLicensePaths
    {
        public const string cLicenses = "SOLNOTEC/Licenses";
        public const string cEntries = "SOLNOTEC/Licenses/Entries";
        public const string cControl = "SOLNOTEC/Control";
        public const string cDevelopment = "SOLNOTEC/Development";
        public const string cDevSymbol = "Development";
        public const string cDebugSwitch = "DebugSwitch";
        public const string cWildcard = "*";
        public const string cFreeLicense = "FREE";
        public const string cSite = "Site";
        public const string cBundleSku = "Bundle";
        public static readonly string[] cBundles = new string[] { "Pool", "Suite" };
    }
}
