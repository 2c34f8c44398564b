using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using PellaRen;
using UnityEngine;

namespace PellaRenExample
{
    /// <summary>
    /// Does what BepInEx and the game do around the plug-in: loads it, registers it, wakes the
    /// game's objects in the game's order and creates the local player.
    /// </summary>
    public static class GameHost
    {
        public static Launch Plugin { get; private set; }
        public static GameObject World { get; private set; }
        public static Hud Hud { get; private set; }
        public static Player Player { get; private set; }

        /// <summary>The loader's config folder; the build copies the translations into it.</summary>
        public static string DefaultConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        public static void Start(string configPath = null)
        {
            Paths.ConfigPath = configPath ?? DefaultConfigPath;

            // The loader: the plug-in's component wakes on its own GameObject, then it is listed.
            GameObject manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent<Launch>();
            Chainloader.PluginInfos[Launch.PluginGUID] = Plugin.Info;

            // The game: its objects wake in the order the game starts them.
            World = new GameObject("_GameMain");
            World.AddComponent<ZNet>();
            World.AddComponent<ZNetScene>();
            World.AddComponent<ObjectDB>();
            World.AddComponent<FejdStartup>().SetupGui();
            World.AddComponent<EnvMan>();
            World.AddComponent<Game>();
            World.AddComponent<global::Console>();
            Hud = new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();

            Player = SpawnPlayer();
        }

        /// <summary>The local player, with its Skills on the same object.</summary>
        public static Player SpawnPlayer()
        {
            GameObject body = new GameObject("Player");
            body.SetActive(false);
            Player player = body.AddComponent<Player>();
            body.AddComponent<Skills>();
            Player.m_localPlayer = player;
            body.SetActive(true);
            return player;
        }

        /// <summary>A new local player in place of the old one, as after a death or a new character.</summary>
        public static Player RespawnPlayer()
        {
            if (Player != null) UnityEngine.Object.Destroy(Player.gameObject);
            return Player = SpawnPlayer();
        }

        /// <summary>Unloads the plug-in and takes the game's objects down with it.</summary>
        public static void Stop()
        {
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
            if (Player != null) UnityEngine.Object.Destroy(Player.gameObject);
            if (Hud != null) UnityEngine.Object.Destroy(Hud.gameObject);
            if (World != null) UnityEngine.Object.Destroy(World);
            Chainloader.PluginInfos.Remove(Launch.PluginGUID);
            Player.m_localPlayer = null;
            Plugin = null;
        }

        /// <summary>Runs one typed line through the game's console.</summary>
        public static void RunConsoleLine(string line) => global::Console.instance.TryRunCommand(line);
    }

    public static class Program
    {
        public static void Main()
        {
            GameHost.Start();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                Time.Step(0.02f);
                GameHost.RunConsoleLine(line);
            }
        }
    }
}
