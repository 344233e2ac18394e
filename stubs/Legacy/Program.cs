// Stand-in for the older technolog.exe, to which the program hands legacy .xml profiles: it only
// records the arguments it was given, one a line, in technolog-args.txt beside itself.
using System;
using System.IO;

class LegacyTechnolog
{
    static void Main(string[] args)
    {
        string dir = Path.GetDirectoryName(typeof(LegacyTechnolog).Assembly.Location);
        File.WriteAllLines(Path.Combine(dir, "technolog-args.txt"), args);
    }
}
