/*
 * Builds and parses license entry file names, and manages the license, entry and control folders
 * through SOLNOTECFile. An entry name joins a cleaned key, a sku and optional id, version and
 * bundle with '~', and parse splits such names back into a SkuKey. Other helpers read a driver's
 * embedded description resource for its version and license setting, and check flag files. File
 * errors go to onException and become a default result instead of being thrown.
 */
using SOLNOTEC.Support;
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        /**
         * Directories
         */

        public static void
        ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
            try {
                // All three share one try, so an exception on one folder skips the folders after
                // it.
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cLicenses);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cEntries);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cControl);
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", e);
            }
        }

        public static void
        clearFolder(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder " + folder);
            try {
                // Each delete catches its own errors, so one failed file does not stop the rest.
                foreach(string p in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cWildcard)) {
                    delete(folder, p);
                }
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", e);
            }
        }

        /**
         * Entry names
         */

        public static string
        entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entryName " + sku + "," + id + "," + version + "," + bundle);
            // The key comes before the sku: key ab-12 and sku POOL give AB-12~POOL.
            string name = string.Format("{0}~{1}", fileKey(key), sku);
            string fileId = SOLNOTECLicenseFiles.fileId(id);
            string fileVersion = SOLNOTECLicenseFiles.fileVersion(version);
            // A bundle not listed in cBundles is dropped.
            string fileBundle = isBundle(bundle) ? bundle : string.Empty;
            // Parts are added only up to the last non-empty one, but earlier parts keep their slot
            // when empty. With only version 1.2, the result is AB-12~POOL~~1.2.
            if(fileBundle != string.Empty) {
                return string.Format("{0}~{1}~{2}~{3}", name, fileId, fileVersion, fileBundle);
            }
            if(fileVersion != string.Empty) {
                return string.Format("{0}~{1}~{2}", name, fileId, fileVersion);
            }
            if(fileId != string.Empty) {
                return string.Format("{0}~{1}", name, fileId);
            }
            return name;
        }

        /**
         * File names
         */

        public static string
        fileVersion(string version)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
            string full = string.Empty;
            string v = (version ?? string.Empty).Trim();
            // Keeps only digits and dots, up to 16 characters: v1.2.3-beta gives 1.2.3.
            for(int i = 0; i < v.Length; i++) {
                char c = v[i];
                if(full.Length == 16) { break; }
                if(c == '.' || (c >= '0' && c <= '9')) { full += c.ToString(); }
            }
            return full;
        }

        public static string
        fileId(string id)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
            string full = string.Empty;
            string i = (id ?? string.Empty).Trim();
            // Keeps only ASCII letters and digits, up to 32 characters: ab-12 gives ab12.
            for(int j = 0; j < i.Length; j++) {
                char c = i[j];
                if(full.Length == 32) { break; }
                if((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) { full += c.ToString(); }
            }
            return full;
        }

        public static string
        fileKey(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
            string upper = (key ?? string.Empty).Trim().ToUpper();
            // A key longer than 64 characters, or holding anything other than hex digits and
            // dashes after upper-casing, becomes cFreeLicense. A null or blank key yields an empty
            // key.
            if(upper.Length > 64) { return SOLNOTECLicensePaths.cFreeLicense; }
            foreach(char c in upper) {
                if(c == '-' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')) { continue; }
                return SOLNOTECLicensePaths.cFreeLicense;
            }
            return upper;
        }

        /**
         * Sku names
         */

        public static bool
        isFree(SkuKey sk)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isFree " + sk.sku);
            // Free means a parsed entry whose key part equals cFreeLicense exactly.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeLicense, StringComparison.Ordinal);
        }

        public static string
        freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.freeName " + sku + "," + id + "," + version);
            // The key is empty, so entryName returns ~sku and the result is cFreeLicense~sku plus
            // any id and version, the same form parse reads back as a free entry.
            return SOLNOTECLicensePaths.cFreeLicense + entryName(sku, string.Empty, id, version);
        }

        public static string
        siteName(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
            return entryName(SOLNOTECLicensePaths.cSite, key);
        }

        /**
         * Bundles
         */

        public static bool
        isBundle(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle " + bundle);
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf<string>(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        public static string
        bundleSku(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku " + bundle);
            // An unknown bundle gives an empty sku rather than cBundleSku alone.
            if(!isBundle(bundle)) { return string.Empty; }
            return SOLNOTECLicensePaths.cBundleSku + bundle;
        }

        public static string
        bundleOfSku(string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku " + sku);
            foreach(string b in SOLNOTECLicensePaths.cBundles) {
                // The reverse of bundleSku: only a sku that exactly equals cBundleSku plus a
                // listed bundle matches.
                if(string.Equals(sku, SOLNOTECLicensePaths.cBundleSku + b)) { return b; }
            }
            return string.Empty;
        }

        public static string
        bundleName(string bundle, string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName " + bundle);
            // An unknown bundle gives an empty sku, so the name is just the key followed by ~.
            return entryName(bundleSku(bundle), key);
        }

        /**
         * Flag handling
         */
 
        public static void
        writeFlag(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag " + folder + "," + name);
            _writeFlag(folder, name);
        }

        static void
        _writeFlag(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles._writeFlag " + folder + "," + name);
            try {
                // An existing flag is left as it is, so writing it twice has no further effect.
                if(SOLNOTECFile.Exists(folder, name)) { return; }
                // A flag carries no content; only its presence counts.
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles._writeFlag", e);
            }
        }

        public static void
        delete(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.delete " + folder + "," + name);
            try {
                SOLNOTECFile.Delete(folder, name);
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles.delete", e);
            }
        }

        /**
         * Parsing
         */

        public static SkuKey
        parse(string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.parse " + name);
            // Two to five parts make an entry, read as key, sku, id, version and bundle. One part,
            // or more than five, leaves the whole name as the sku with isEntry false. For example,
            // AB~POOL~x1 gives key AB, sku POOL and id x1.
            string[] t = (name ?? string.Empty).Split('~');
            bool hasKey = t.Length >= 2 && t.Length <= 5;
            return new SkuKey()
            {
                sku = hasKey ? t[1] : name ?? string.Empty,
                key = hasKey ? t[0] : string.Empty,
                id = hasKey && t.Length >= 3 ? t[2] : string.Empty,
                version = hasKey && t.Length >= 4 ? t[3] : string.Empty,
                bundle = hasKey && t.Length == 5 ? t[4] : string.Empty,
                isEntry = hasKey
            };
        }

        public static List<SkuKey>
        list(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entries " + folder);
            List<SkuKey> entries = new List<SkuKey>();
            try {
                // Each listed file name is parsed. If listing fails part way, the entries read so
                // far are returned.
                foreach(string p in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cWildcard)) {
                    entries.Add(SOLNOTECLicenseFiles.parse(p));
                }
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles.entries", e);
            }
            return entries;
        }

        /**
         * Assembly handling
         */

        public static string
        driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
            // Matches a line such as DriverVersion 1.2.3. A missing resource gives empty text, so
            // the result is empty.
            Match match = Regex.Match(_text(assembly), "DriverVersion\\s+([0-9]+[.][0-9]+[.][0-9]+)");
            if(!match.Success) { return string.Empty; }
            return match.Groups[1].Value;
        }

        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");
            // Null means the description has no License Yes or No line. The word is matched in any
            // case.
            Match match = Regex.Match(_text(assembly), "License\\s+(No|Yes)", RegexOptions.IgnoreCase);
            if(!match.Success) { return null; }
            return string.Equals(match.Groups[1].Value, "Yes", StringComparison.OrdinalIgnoreCase);
        }

        static string
        _text(Assembly b)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles._text");
            try {
                // The resource is the first whose name ends in the assembly name plus
                // _SOLNOTEC.Description.txt, ignoring case.
                string descriptionName = b.GetName().Name + "_SOLNOTEC.Description.txt";
                foreach(string n in b.GetManifestResourceNames()) {
                    if(!n.EndsWith(descriptionName, StringComparison.OrdinalIgnoreCase)) { continue; }
                    using(Stream s = b.GetManifestResourceStream(n)) {
                        using(StreamReader r = new StreamReader(s)) {
                            return r.ReadToEnd();
                        }
                    }
                }
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles._text", e);
            }
            return string.Empty;
        }

        /**
         * Is it this Dev environment
         */

        public static bool
        isDevelopment()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
            try {
                // Development mode means only that the cDevSymbol file exists in cDevelopment.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cDevelopment, SOLNOTECLicensePaths.cDevSymbol);
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", e);
            }
            return false;
        }

        /**
         * Check if the license is already in place
         */

        public static bool
        flagExists(string folder, string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists " + folder + "," + sku);
            try {
                if(SOLNOTECFile.Exists(folder, sku)) { return true; }
                // The shared debug switch file in the same folder makes every sku count as
                // present.
                if(SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cDebugSwitch)) { return true; }
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECLicenseFiles.flagExists", e);
            }
            return false;
        }
    }
}
