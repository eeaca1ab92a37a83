// Stand-in for the maker's package creator/viewer program (sdxcreator.exe): logs the arguments it got and lists the files of a package given to it.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SdxCreator
{
    internal static class Program
    {
        const string FilesPrefix = "files/";

        /// <summary>
        /// Prints "sdxcreator: args" and appends it to sdxcreator.log in OBRABEX_USERDATA (else
        /// LocalApplicationData/Obrabex); for each argument that is a package file, lists its files and sizes.
        /// </summary>
        static int Main(string[] args)
        {
            var line = "sdxcreator: " + string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            Console.WriteLine(line);
            var folder = Environment.GetEnvironmentVariable("OBRABEX_USERDATA");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrabex");
            }
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "sdxcreator.log"), line + Environment.NewLine);

            foreach (var arg in args.Where(File.Exists))
            {
                try
                {
                    using (var zip = ZipFile.OpenRead(arg))
                    {
                        Console.WriteLine("Package " + arg + ":");
                        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith(FilesPrefix) && !e.FullName.EndsWith("/")))
                        {
                            Console.WriteLine("  " + e.FullName.Substring(FilesPrefix.Length) + " " + e.Length);
                        }
                    }
                }
                catch (InvalidDataException)
                {
                    Console.WriteLine(arg + " is not a package");
                }
            }
            return 0;
        }
    }
}
