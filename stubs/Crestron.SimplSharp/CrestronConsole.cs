// Stand-in for the Crestron control processor's SIMPL# library, which no registry serves: the console
// prints to standard output, and the processor answers a console command with the text of the file
// named after the command in the folder that SIMPLSHARP_CONSOLE names.
using System;
using System.IO;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>False with an empty response when the folder holds no answer for the command.</summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            string folder = Environment.GetEnvironmentVariable("SIMPLSHARP_CONSOLE");
            string path = string.IsNullOrEmpty(folder) ? string.Empty : Path.Combine(folder, command);
            if(path == string.Empty || !File.Exists(path)) {
                response = string.Empty;
                return false;
            }
            response = File.ReadAllText(path);
            return true;
        }
    }
}
