using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MelveDex.Plugin.VelneMex.iSMP
{
    public enum SettingType
    {
        ConnectionEAType,
        TerminalIPAddress,
        TerminalPort
    }

    public enum ConnectionType
    {
        Bluetooth,
        TCPIP
    }

    public interface ISettingsService
    {
        string GetValue(SettingType type);

        ConnectionType GetValueConnectionType(SettingType type);

        void SetValue(SettingType type, string value);
    }

    /// <summary>
    /// Keeps the settings as JSON in "name.json" in the local application-data folder. Each call
    /// reads the file again, so every instance under one name sees the same values.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly string path;

        public SettingsService(string name)
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name + ".json");
        }

        private Dictionary<SettingType, string> Load()
        {
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<SettingType, string>>(File.ReadAllText(path))
                : new Dictionary<SettingType, string>();
        }

        public string GetValue(SettingType type)
        {
            return Load().GetValueOrDefault(type);
        }

        public ConnectionType GetValueConnectionType(SettingType type)
        {
            return Enum.Parse<ConnectionType>(GetValue(type));
        }

        public void SetValue(SettingType type, string value)
        {
            Dictionary<SettingType, string> values = Load();
            values[type] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(values));
        }
    }

    /// <summary>
    /// Gives the settings their defaults.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The connection path defaults to Bluetooth; values already set stay.
        /// </summary>
        public static void CreateSettings(ISettingsService settingsService)
        {
            if (settingsService.GetValue(SettingType.ConnectionEAType) == null)
            {
                settingsService.SetValue(SettingType.ConnectionEAType, ConnectionType.Bluetooth.ToString());
            }
        }
    }
}
