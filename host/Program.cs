// The start of the game here: builds one scene as the Unity scene would hold it, runs the boots, then
// reads commands from standard input and drives the player loop (see README.md).
using System;
using System.IO;
using UnityEngine;

namespace Spark.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !Scenes.Has(args[0]))
            {
                Console.Error.WriteLine("usage: Spark.Host " + string.Join("|", Scenes.Names) + " [args...]  (commands on standard input)");
                return 2;
            }
            Setup.Environment();
            Scenes.Start(args[0]);
            var commands = new Commands(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!commands.Run(line))
                    return 0;
            }
            commands.Run("quit");
            return 0;
        }
    }

    // Points the player at this machine: data folder, the page's web root, and the PowerShell stand-in.
    public static class Setup
    {
        public static void Environment()
        {
            string root = RepoRoot();
            Application.persistentDataPath = Env("SPARK_PERSISTENT_DIR", Path.Combine(Directory.GetCurrentDirectory(), ".spark-player"));
            Application.dataPath = Path.Combine(Application.persistentDataPath, "Spark_Data");
            if (System.Environment.GetEnvironmentVariable("SPARK_WEB_ROOT") == null)
                System.Environment.SetEnvironmentVariable("SPARK_WEB_ROOT", Path.Combine(AppContext.BaseDirectory, "web"));
            if (root != null)
            {
                string bin = Path.Combine(root, "stubs", "bin");
                System.Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH"));
            }
        }

        static string Env(string name, string fallback)
        {
            return System.Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        static string RepoRoot()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "bin")))
                    return d.FullName;
            }
            return null;
        }
    }
}
