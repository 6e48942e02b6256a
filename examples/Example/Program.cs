/*
 * Prints the entries FileSystemWalker returns for a folder with the "*.cs" pattern, then a string
 * passed through Zip and back through Unzip, then LK.ABOUT__TEXT__APPLICATION.
 */
using System;
using AI.Localization;
using Utilities.Common.Extensions;
using Utilities.Common.FileSystemHelpers;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no arguments the current directory "." is walked, and any arguments after the
            // first are ignored.
            string folder = args.Length > 0 ? args[0] : ".";

            foreach (string file in FileSystemWalker.EnumerateEntries(folder, "*.cs"))
            {
                Console.WriteLine(file);
            }

            string zipped = "Hello, Utilities.Common!".Zip();
            // If Unzip undoes Zip, the text after the arrow matches the original literal.
            Console.WriteLine($"{zipped} -> {zipped.Unzip()}");
            Console.WriteLine(LK.ABOUT__TEXT__APPLICATION);
        }
    }
}
