/*
 * Reads and writes the client's settings through the generated Application settings class, while
 * auto-start is kept in the per-user Run registry key instead. Nearly every settings getter first
 * calls SetApplicationKey. Each setter of an Application value saves at once through
 * SaveApplicationSetting, so each assignment is persisted on its own. Two installer-provided
 * values, ControllerUrl and DefaultProfiles, may be stored encrypted: they are used decrypted when
 * DecryptInstallerString succeeds and as stored otherwise. Virtual members let
 * ServiceSettingsManager replace several of these behaviours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavio.Stratus.WindowsClient.Properties;
using Shared.Cryptography;
using Shared.Client;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Shared.Client.App.Interfaces;
using Microsoft.Win32;
using Shared.Debug;

namespace Stratus.WindowsClient.SettingsManagement
{
    using Application = Torlavio.Stratus.WindowsClient.Properties.Application;

    /// <summary>
    ///     Application and user settings.
    /// </summary>
    public class SettingsManager : ISettingsManager
    {
        /// <summary>
        /// This is used for tracking the migration version relative to all clients.
        /// </summary>
        internal static int LastMigration
        {
            get
            {
                SetApplicationKey();
                return Application.Default.LastMigration;
            }
            set
            {
                Application.Default.LastMigration = value;
                SaveApplicationSetting();
            }
        }

        public virtual Uri? ControllerUrl
        {
            get
            {
                SetApplicationKey();
                var url = Application.Default.ControllerUrl?.Trim();
                // A blank value, or one that is not even a well-formed relative or absolute URI,
                // clears the setting in memory (without saving) and yields null.
                if (string.IsNullOrEmpty(url) || !Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute))
                {
                    Application.Default.ControllerUrl = "";
                    return null;
                }

                // If decryption throws, the trimmed text is used as stored. Either way, only a
                // value that parses as an absolute URI is returned.
                if (DecryptInstallerString(url, out string? decryptedUrl))
                {
                    url = decryptedUrl!;
                }

                return Uri.TryCreate(url, UriKind.Absolute, out var controllerUrl) ? controllerUrl : null;
            }
            set
            {
                Application.Default.ControllerUrl = value?.ToString() ?? ""; // Remove config store value if configurator sends null. (user wants to reset ControllerURL)
                SaveApplicationSetting();
            }
        }

        public virtual IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get
            {
                SetApplicationKey();
                // The whole string is trimmed and empty entries are dropped, so a stored value of
                // a;;b gives [a, b].
                return Application.Default.ProfilesControlledByAdminCollectives?.Trim()?
                    .Split(";")
                    .Where(x => !string.IsNullOrEmpty(x))
                    .ToList();
            }
            set
            {
                // A null list is stored as an empty string.
                Application.Default.ProfilesControlledByAdminCollectives = string.Join(";", value ?? new List<string>());
                SaveApplicationSetting();
            }
        }

        /// <summary>
        /// Only the script timeout and the device-claims update interval come from settings. The
        /// other four arguments are fixed.
        /// </summary>
        public virtual TimeoutSettings TimeoutSettings => new (25, 10, 100, Application.Default.RunScriptTimeout, 5000, Application.Default.DeviceClaimsUpdateInterval);

        /// <summary>
        ///     This value is specified by the Installer and should always be used when remembering a controller URL is
        ///     desired. URLs from non-user agent sources should default to not being remembered even if this value is false.
        /// </summary>
        public virtual bool DefaultRememberMe
        {
            get
            {
                SetApplicationKey();
                return Application.Default.DefaultRememberMe;
            }
        }

        public LogLevel LogLevel
        {
            get
            {
                SetApplicationKey();
                LogLevel enumLevel = LogLevel.Debug;
                try
                {
                    // Parsing ignores case, so names of the same level that differ only in case
                    // all match.
                    Enum.TryParse(Application.Default.LogLevel, true, out enumLevel);
                }
                catch (Exception) { }

                return enumLevel;
            }
            set
            {
                // An int cast to LogLevel that names no member is saved as Off rather than as a
                // number.
                if (Enum.IsDefined(typeof(LogLevel), value))
                {
                    Application.Default.LogLevel = value.ToString();
                }
                else
                {
                    Application.Default.LogLevel = LogLevel.Off.ToString();
                }
                SaveApplicationSetting();
            }
        }

        /// <summary>
        /// Checks only that the Run value exists, not which path it holds.
        /// </summary>
        private static bool AutoStartKeyExists()
        {
            return WindowsUtils.Registry.RegistryManager.RegKeyExists(new RegistryQuery(RegistryConstants.RunPath), RegistryView.Default);
        }

        private static bool AutoStartApproved()
        {
            // Check whether the auto start option has been disabled via Task Manager or similar
            var approvedRegValue = WindowsUtils.Registry.RegistryManager.ReadRegValue(new RegistryQuery(RegistryConstants.StartupApprovedPath), RegistryView.Default);

            // No value in registry means it has never been altered which means that it is enabled.
            if (string.IsNullOrEmpty(approvedRegValue))
            {
                return true;
            }

            // The first two characters are skipped, and the entry counts as approved only if every
            // remaining character is '0'. For example, 02000000 and 03000000 both pass, while
            // 02000001 does not.
            return approvedRegValue.Substring(2).All(hexChar => hexChar == '0');
        }

        public virtual bool AutoStart
        {
            // Auto-start reports on only when the Run entry exists and the StartupApproved entry
            // passes AutoStartApproved.
            get => AutoStartKeyExists() && AutoStartApproved();
            set
            {
                if (!value)
                {
                    // Turning auto-start off removes only the Run entry and leaves any
                    // StartupApproved entry in place.
                    WindowsUtils.Registry.RegistryManager.RemoveRegValue(new RegistryQuery(RegistryConstants.RunPath), RegistryView.Default);
                    return;
                }

                if (!AutoStartKeyExists())
                {
                    // The Run entry points to the executable path that ProgramPaths computes once
                    // from the registry install directory.
                    WindowsUtils.Registry.RegistryManager.WriteRegValue(new RegistryQuery(RegistryConstants.RunPath), ProgramPaths.RegistryInstallLocation, RegistryView.Default);
                }

                if (!AutoStartApproved())
                {
                    // Removing a failing StartupApproved entry returns it to the no-value state,
                    // which AutoStartApproved treats as enabled.
                    WindowsUtils.Registry.RegistryManager.RemoveRegValue(new RegistryQuery(RegistryConstants.StartupApprovedPath), RegistryView.Default);
                }
            }
        }

        public bool AutoSaml
        {
            get
            {
                SetApplicationKey();
                return Application.Default.AutoSaml;
            }
            set
            {
                Application.Default.AutoSaml = value;
                SaveApplicationSetting();
            }
        }

        public bool PinCaching
        {
            get
            {
                SetApplicationKey();
                return Application.Default.PinCaching;
            }
            set
            {
                Application.Default.PinCaching = value;
                SaveApplicationSetting();
            }
        }

        public virtual bool HasUserApproval
        {
            get
            {
                SetApplicationKey();
                return Application.Default.HasUserApproval;
            }
            set
            {
                Application.Default.HasUserApproval = value;
                SaveApplicationSetting();
            }
        }

        public virtual string ScriptsPath
            => ProgramPaths.GetScriptsPath();

        /// <summary>
        /// Always false here; ServiceSettingsManager overrides it.
        /// </summary>
        public virtual bool IsService { get; } = false;

        public bool HasPendingVersionUpdate
        {
            get
            {
                SetApplicationKey();
                return Application.Default.HasPendingVersionUpdate;
            }
            set
            {
                Application.Default.HasPendingVersionUpdate = value;
                SaveApplicationSetting();
            }
        }

        public string UpdateExecutableName
        {
            get
            {
                SetApplicationKey();
                return Application.Default.UpdateExecutableName;
            }
            set
            {
                Application.Default.UpdateExecutableName = value;
                SaveApplicationSetting();
            }
        }

        public string Profile
        {
            get
            {
                SetApplicationKey();
                return Application.Default.Profile;
            }
            set
            {
                Application.Default.Profile = value;
                SaveApplicationSetting();
            }
        }

        public virtual List<string> DefaultProfiles
        {
            get
            {
                SetApplicationKey();
                var profileString = Application.Default.DefaultProfiles?.Trim();
                if (string.IsNullOrEmpty(profileString))
                {
                    return [];
                }

                if (DecryptInstallerString(profileString, out string? decryptedProfileString))
                {
                    profileString = decryptedProfileString!;
                }

                // Unlike ProfilesControlledByAdminCollectives, empty entries are kept here, so
                // a;;b gives three entries with an empty one in the middle.
                return (profileString?.Split(";") ?? []).ToList();
            }
        }

        public string? ConfirmedMessageOfTheDay
        {
            get
            {
                SetApplicationKey();
                return Application.Default.ConfirmedMessageOfTheDayPref;
            }
            set
            {
                Application.Default.ConfirmedMessageOfTheDayPref =  value;
                SaveApplicationSetting();
            }
        }

        public bool AreScriptsDisabled
        {
            get
            {
                SetApplicationKey();
                return Application.Default.ScriptsDisabled;
            }
        }

        /// <summary>
        /// True only when the registry value reads as exactly 1; any other number means off.
        /// </summary>
        public bool ProtectionProfileMode => WindowsUtils.Registry.RegistryManager.ReadRegValueInt(RegistryQueries.RegistryProtectionProfile, RegistryView.Default) == 1;

        public void Wipe()
        {
        }

        private static void SetApplicationKey()
        {
            // Called before each read and save so the settings object uses the same key every
            // time.
            Application.Default.SettingsKey = "";
        }

        private static void SaveApplicationSetting()
        {
            SetApplicationKey();
            // Save persists every current in-memory value of the settings class, so earlier
            // unsaved changes, such as the ControllerUrl cleared in its getter, are written too.
            Application.Default.Save();
        }

        private static bool DecryptInstallerString(string base64Str, out string? decryptedString)
        {
            try
            {
                // Any exception, including one from a value that was never encrypted, counts as
                // failure and sets the out value to null. On success, the decrypted text replaces
                // the original.
                decryptedString = Crypto.DecryptNoSalt(base64Str, "");
            }
            catch (Exception)
            {
                decryptedString = null;
                return false;
            }

            return true;
        }
    }
}
