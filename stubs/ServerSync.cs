// Stand-in for ServerSync, the library that mods embed to sync their settings with a game server.
// Syncing with a server is not rebuilt: it keeps the entries it is handed and their flags.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        /// <summary>
        /// The name is ignored in this stub; ServerSync keeps it as the name of the sync.
        /// </summary>
        public ConfigSync(string name)
        {
        }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public ConfigEntryBase LockingConfig { get; private set; }
        public List<SyncedConfigEntry> ConfigEntries { get; } = new List<SyncedConfigEntry>();

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => LockingConfig = lockingConfig;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> synced = new SyncedConfigEntry<T>(configEntry);
            ConfigEntries.Add(synced);
            return synced;
        }
    }

    public class SyncedConfigEntry
    {
        internal SyncedConfigEntry(ConfigEntryBase baseConfig)
        {
            BaseConfig = baseConfig;
        }

        public ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public class SyncedConfigEntry<T> : SyncedConfigEntry
    {
        internal SyncedConfigEntry(ConfigEntry<T> sourceConfig) : base(sourceConfig)
        {
        }
    }
}
