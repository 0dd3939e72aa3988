/*
 * Waits for the given process to exit, then deletes the given file and, recursively, the given
 * folder. Returns 1 when there are too few arguments or any deletion fails, and 0 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Privobex.BuildMaster.Uninstaller
{
    // Started by an uninstaller's FinishUninstall with: <process id> "<assembly path>" "<assembly folder>".
    internal static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
                return 1;

            try
            {
                // GetProcessById throws ArgumentException when no process with that id is running,
                // so the wait is skipped.
                using (var process = Process.GetProcessById(int.Parse(args[0])))
                {
                    while (!process.HasExited)
                        Thread.Sleep(100);
                }
            }
            catch (ArgumentException)
            {
            }

            try
            {
                File.Delete(args[1]);
                Directory.Delete(args[2], true);
            }
            catch
            {
                return 1;
            }

            return 0;
        }
    }
}
