// Stand-in for DIALux, the lighting design program that hosts the catalog; DIALux itself is not rebuilt. It
// receives the ULDs that Structure.ULDEngine sends and keeps each as one file: in its user database folder
// (setting DIALUX_USER_DATABASE) or in the folder of the open project (setting DIALUX_PROJECT). Both settings
// are environment variables; left unset, they are folders under the local application data folder.

using System;
using System.IO;

namespace Dial.Dialux
{
    public static class DialuxHost
    {
        public static string UserDatabaseFolder => Folder("DIALUX_USER_DATABASE", "UserDatabase");

        public static string ProjectFolder => Folder("DIALUX_PROJECT", "Project");

        public static void AddToUserDatabase(string fileName, byte[] uld) => Store(UserDatabaseFolder, fileName, uld);

        public static void AddToProject(string fileName, byte[] uld) => Store(ProjectFolder, fileName, uld);

        private static void Store(string folder, string fileName, byte[] uld)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileName), uld);
        }

        private static string Folder(string setting, string name) =>
            Environment.GetEnvironmentVariable(setting) ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DIALux", name);
    }
}
