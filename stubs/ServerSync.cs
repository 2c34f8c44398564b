// Stand-in for the ServerSync library: it keeps the config entries it is given with their
// synchronized and locking flags. No server is connected here, so the local values apply.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }

        public ConfigEntry<T> SourceConfig { get; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();

        /// <summary>
        /// The name argument is ignored here, while the ServerSync library keeps it to identify
        /// this configuration sync.
        /// </summary>
        public ConfigSync(string name) { }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public IReadOnlyList<OwnConfigEntryBase> Entries => _entries;
        public OwnConfigEntryBase LockingEntry { get; private set; }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            foreach (OwnConfigEntryBase e in _entries)
                if (e.BaseConfig == configEntry) return (SyncedConfigEntry<T>)e;
            SyncedConfigEntry<T> synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            SyncedConfigEntry<T> entry = AddConfigEntry(lockingConfig);
            LockingEntry = entry;
            return entry;
        }
    }
}
