using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// File helpers on a folder and a file name; errors are thrown to the caller.
    /// </summary>
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>The names, not the paths, of the files in the folder that match the wildcard.</summary>
        public static List<string> List(string folder, string wildcard)
        {
            List<string> names = new List<string>();
            foreach(string path in Directory.GetFiles(folder, wildcard)) {
                names.Add(Path.GetFileName(path));
            }
            return names;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>Writes a temporary file and moves it in place, so a reader never sees half a file.</summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, true);
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(folder, name));
        }
    }
}
