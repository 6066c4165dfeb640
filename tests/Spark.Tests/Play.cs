// Test helper: starts a host scene in a fresh player folder, so every test begins like a new page load.
using System;
using System.IO;
using Spark.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spark.Tests
{
    public static class Play
    {
        public static string Start(string scene, string url = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "spark-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Setup.Environment();
            Application.persistentDataPath = dir;
            Application.absoluteURL = url;
            Scenes.Start(scene);
            return dir;
        }

        public static void Restart(string scene)
        {
            Scenes.Start(scene);
        }
    }
}
