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

namespace PellaRen.Tests
{
    using System.Linq;
    using BepInEx.Configuration;
    using PellaRenExample;

    /// <summary>What the tests share: settings back at their defaults and a new local player.</summary>
    public static class World
    {
        public static Player Fresh()
        {
            foreach (ConfigEntryBase entry in BesRuntime.Instance.Config.Entries.ToArray())
                entry.BoxedValue = entry.DefaultValue;
            Player player = GameHost.RespawnPlayer();
            UnityEngine.Time.Step(1f);
            return player;
        }

        public static ConfigEntry<T> Setting<T>(string section, string key) =>
            (ConfigEntry<T>)BesRuntime.Instance.Config.Entries.First(e => e.Section == section && e.Key == key);

        public static string Console(string line) => PluginFixture.Capture(() => GameHost.RunConsoleLine(line)).Trim();

        public static Skills.Skill Skill(Player player, int id) => player.GetSkills().GetSkill((Skills.SkillType)id);

        /// <summary>All the XP a skill has gathered: each level reached cost one more than the last.</summary>
        public static float Xp(Player player, int id)
        {
            Skills.Skill skill = Skill(player, id);
            float level = skill.m_level;
            return level + level * (level - 1f) / 2f + skill.m_accumulator;
        }

        /// <summary>Sets a level as a save would, then lets the plug-in's short caches run out.</summary>
        public static void Level(Player player, int id, float level)
        {
            Skill(player, id).m_level = level;
            UnityEngine.Time.Step(1f);
        }

        public static ItemDrop.ItemData Item(string name, float food = 0f, float eitr = 0f, float weight = 1f) =>
            new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_food = food, m_foodEitr = eitr, m_weight = weight } };

        /// <summary>A new object with the given components, woken together as a prefab is.</summary>
        public static UnityEngine.GameObject Spawn(string name, UnityEngine.Vector3 position, params System.Type[] components)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            foreach (System.Type type in components) go.AddComponent(type);
            go.SetActive(true);
            return go;
        }
    }
}
