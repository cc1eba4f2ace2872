/*
 * Command-line entry point that reads the folder after -f and the version after -v, and runs
 * AssemblyUpdater.UpdateVersion only when both are present, the folder exists and the version
 * parses.
 */
using System;
using System.Linq;
using System.IO;

namespace VersionUpdater
{
    /// <summary>
    /// 版本更新升级工具
    /// </summary>
    class Program
    {
        /// <summary>
        /// Main
        /// </summary>
        /// <param name="args">参数</param>
        static void Main(string[] args)
        {
            // 工作目录
            string workDirectory = string.Empty;
            // 更新的版本
            string version = string.Empty;
            if (args.Contains("-f"))
            {
                // IndexOf takes the first occurrence; a flag given as the last argument has no
                // value and leaves the field empty.
                int pos = Array.IndexOf(args, "-f") + 1;
                if (pos < args.Length)
                {
                    workDirectory = args[pos];
                }
            }

            if (args.Contains("-v"))
            {
                int pos = Array.IndexOf(args, "-v") + 1;
                if (pos < args.Length)
                {
                    version = args[pos];
                }
            }

            // If any check fails, the program exits without printing anything.
            if (!string.IsNullOrEmpty(workDirectory) && !string.IsNullOrEmpty(version) && Directory.Exists(workDirectory) &&
                Version.TryParse(version, out _))
            {
                AssemblyUpdater.UpdateVersion(workDirectory, version);
                Console.WriteLine("Assembly versions updated.");
            }
        }
    }
}
