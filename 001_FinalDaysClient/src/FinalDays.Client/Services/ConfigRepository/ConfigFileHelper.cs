using System;
using System.IO;
using System.Linq;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Client.Services.ConfigRepository
{
    internal static class ConfigFileHelper
    {
        /// <summary>
        /// Referencing the constant declared further down is fine because const values are fixed at
        /// compile time. A static readonly field declared below would still be null when this
        /// initializer runs.
        /// </summary>
        private static readonly string ControlsConfigFilePath = Path.Combine(GlobalOptions.ConfigFolder, ControlsConfigFileName);

        private static ControlsConfig _controlsConfig;
        
        private const string ControlsConfigFileName = "FinalDaysControls.xml";

        public static ControlsConfig ControlsConfig
        {
            get
            {
                LoadConfigIfNotLoaded();
                return _controlsConfig;
            }
        }

        /// <summary>
        /// Loads once and caches. A missing or unreadable file leaves default settings in place. A
        /// missing file also returns before the key binds are applied.
        /// </summary>
        private static void LoadConfigIfNotLoaded()
        {
            if (_controlsConfig != null)
                return;

            var configFilePath = ControlsConfigFilePath;
            if (!File.Exists(configFilePath))
            {
                Logger.Instance.Debug("Controls config file does not exist");
                _controlsConfig = new ControlsConfig();
                return;
            }

            try
            {
                _controlsConfig = ControlsConfig.FromFile(configFilePath);
                Logger.Instance.Debug("Controls config file loaded");
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error reading controls config file! " + e.Message);
                _controlsConfig = new ControlsConfig();
            }

            // Only reached when the file existed. After a failed read the defaults are not Custom,
            // so this only logs.
            ApplyKeyBindsFromConfig();
        }

        private static void ApplyKeyBindsFromConfig()
        {
            // Presets leave KeyBinds.Custom untouched.
            if (_controlsConfig.KeyboardConfig != KeyboardConfigType.Custom)
            {
                Logger.Instance.Debug($"Loaded key bind preset: {_controlsConfig.KeyboardConfig}");
                return;
            }

            Logger.Instance.Debug("Loaded custom key binds:");

            foreach (var action in KeyBinds.CustomisableActions)
            {
                var keyBind = _controlsConfig.CustomKeyBinds.FirstOrDefault(kb => kb.Action == action);
                // Actions with no entry in the file keep whatever KeyBinds.Custom already holds.
                if (keyBind != null)
                {
                    KeyBinds.Custom[action] = keyBind.InputCode;
                    Logger.Instance.Debug($"   {action} = {KeyboardInputHelper.GetLongDescription(keyBind.InputCode)}");
                }
            }
        }

        public static void Save()
        {
            // If nothing was ever loaded, nothing is written, so an unread file is never
            // overwritten with defaults.
            if (_controlsConfig == null)
                return;

            ApplyKeyBindsToConfig();

            Logger.Instance.Debug("Saving controls config file");
            Directory.CreateDirectory(Path.GetDirectoryName(ControlsConfigFilePath));
            _controlsConfig.WriteToFile(ControlsConfigFilePath);
        }

        private static void ApplyKeyBindsToConfig()
        {
            // Cleared first so stale binds are never written back. A preset config therefore saves
            // an empty list.
            _controlsConfig.CustomKeyBinds.Clear();

            if (_controlsConfig.KeyboardConfig != KeyboardConfigType.Custom)
                return;

            foreach (var action in KeyBinds.CustomisableActions)
            {
                int inputCode;
                if (KeyBinds.Custom.TryGetValue(action, out inputCode))
                    _controlsConfig.CustomKeyBinds.Add(new KeyBind(action, inputCode));
            }
        }
    }
}
