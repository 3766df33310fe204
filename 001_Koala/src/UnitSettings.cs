/*
 * Holds the active unit system: a choice persisted in the app settings, plus an optional in-memory
 * session override that takes precedence. UnitSystemChanged is raised when either of them changes.
 */
using System;
using Eto.Forms;
using KoalaSolver;

namespace Koala
{
    public static class UnitSettings
    {
        private static UnitSysEnum? _sessionOverride;

        public static UnitSysEnum CurrentSysEnum
        {
            get
            {
                return _sessionOverride ?? AppSettingsManager.Settings.UnitSysEnum;
            }
            set
            {
                // Compares and writes only the persisted value, so while a session override is set
                // the getter keeps returning the override.
                if (AppSettingsManager.Settings.UnitSysEnum != value)
                {
                    AppSettingsManager.Settings.UnitSysEnum = value;
                    // Raised before saving, with a null sender because the class is static.
                    UnitSystemChanged?.Invoke(null, EventArgs.Empty);
                    AppSettingsManager.Save();
                }
            }
        }

        public static event EventHandler? UnitSystemChanged;

        public static void SetSystem(UnitSysEnum sysEnum)
        {
            CurrentSysEnum = sysEnum;
        }

        public static void SetSessionSystem(UnitSysEnum sysEnum)
        {
            if (_sessionOverride == sysEnum) return;
            _sessionOverride = sysEnum;
            UnitSystemChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
