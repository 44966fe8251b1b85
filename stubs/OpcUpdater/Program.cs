/*
 * Stand-in for the maker's updater (update.exe), which is not rebuilt: it records the arguments it
 * was started with in update.args.txt beside itself and on the console.
 */
using System;
using System.IO;

namespace OpcUpdater
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var record = string.Join(Environment.NewLine, args);
            Console.WriteLine(record);
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.args.txt"), record);
        }
    }
}
