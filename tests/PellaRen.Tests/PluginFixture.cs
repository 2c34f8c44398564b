using System;
using System.IO;
using PellaRenExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PellaRen.Tests
{
    /// <summary>Starts the plug-in once, as the example does, in a config folder of its own.</summary>
    public sealed class PluginFixture : IDisposable
    {
        public string ConfigPath { get; }
        public string StartLog { get; private set; }

        public PluginFixture()
        {
            ConfigPath = Path.Combine(Path.GetTempPath(), "pellaren-tests-" + Guid.NewGuid().ToString("N"));
            string translations = Path.Combine(ConfigPath, "PellaRen-translation");
            Directory.CreateDirectory(translations);
            foreach (string file in Directory.GetFiles(Path.Combine(GameHost.DefaultConfigPath, "PellaRen-translation")))
                File.Copy(file, Path.Combine(translations, Path.GetFileName(file)));
            Start();
        }

        public string ConfigFile => Path.Combine(ConfigPath, Launch.PluginGUID + ".cfg");

        public void Start() => StartLog = Capture(() => GameHost.Start(ConfigPath));

        /// <summary>What the action wrote to the log and the console.</summary>
        public static string Capture(Action action)
        {
            TextWriter old = System.Console.Out;
            StringWriter writer = new StringWriter();
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return writer.ToString();
        }

        public void Dispose()
        {
            GameHost.Stop();
            try { Directory.Delete(ConfigPath, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
}
