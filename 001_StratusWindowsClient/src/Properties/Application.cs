/*
 * Stores the client's settings through ApplicationSettingsBase. Each property reads or writes the
 * base indexer under its own name, casting the stored object to the property's type; each default
 * string is converted to that type. User-scoped settings have setters, while application-scoped
 * ones are get-only. For example, DeviceClaimsUpdateInterval defaults to 300000 ms, which is five
 * minutes, and RunScriptTimeout defaults to 10000 ms, or ten seconds.
 */
using System.Configuration;

namespace Torlavio.Stratus.WindowsClient.Properties;

/// <summary>
/// The client's settings in the per-user config file (user-scoped, written by the client) and in
/// the application config the installer writes (application-scoped, read-only).
/// </summary>
public sealed class Application : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized wraps the instance so that access through it is serialized. Every caller shares
    /// this one wrapper through Default.
    /// </summary>
    public static Application Default { get; } = (Application)Synchronized(new Application());

    /// <summary>
    /// True until the settings of the previous version have been carried over (see Upgrade).
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool UpgradeRequired
    {
        // nameof ties the setting key to the property name, so renaming the property also renames
        // the key. Values stored under the old name would then no longer be read.
        get => (bool)this[nameof(UpgradeRequired)];
        set => this[nameof(UpgradeRequired)] = value;
    }

    /// <summary>
    /// The default of 0 applies until a value has been written for this user.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int LastMigration
    {
        get => (int)this[nameof(LastMigration)];
        set => this[nameof(LastMigration)] = value;
    }

    /// <summary>
    /// The empty-string default means no URL is stored until one is set.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ControllerUrl
    {
        get => (string)this[nameof(ControllerUrl)];
        set => this[nameof(ControllerUrl)] = value;
    }

    /// <summary>
    /// ';'-separated profile ids.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ProfilesControlledByAdminCollectives
    {
        get => (string)this[nameof(ProfilesControlledByAdminCollectives)];
        set => this[nameof(ProfilesControlledByAdminCollectives)] = value;
    }

    /// <summary>
    /// The level is kept as text. The default "Info" is stored as is and is not checked against the
    /// known levels here.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("Info")]
    public string LogLevel
    {
        get => (string)this[nameof(LogLevel)];
        set => this[nameof(LogLevel)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool AutoSaml
    {
        get => (bool)this[nameof(AutoSaml)];
        set => this[nameof(AutoSaml)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool PinCaching
    {
        get => (bool)this[nameof(PinCaching)];
        set => this[nameof(PinCaching)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool HasUserApproval
    {
        get => (bool)this[nameof(HasUserApproval)];
        set => this[nameof(HasUserApproval)] = value;
    }

    /// <summary>
    /// The default False means no version update is pending until the client records one.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool HasPendingVersionUpdate
    {
        get => (bool)this[nameof(HasPendingVersionUpdate)];
        set => this[nameof(HasPendingVersionUpdate)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string UpdateExecutableName
    {
        get => (string)this[nameof(UpdateExecutableName)];
        set => this[nameof(UpdateExecutableName)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Profile
    {
        get => (string)this[nameof(Profile)];
        set => this[nameof(Profile)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ConfirmedMessageOfTheDayPref
    {
        get => (string)this[nameof(ConfirmedMessageOfTheDayPref)];
        set => this[nameof(ConfirmedMessageOfTheDayPref)] = value;
    }

    /// <summary>
    /// ';'-separated profiles the installer configured, possibly encrypted by it.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("")]
    public string DefaultProfiles => (string)this[nameof(DefaultProfiles)];

    /// <summary>
    /// The application-scoped settings that follow have getters only, so values from the
    /// installer-written config can be read but not changed here.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("False")]
    public bool DefaultRememberMe => (bool)this[nameof(DefaultRememberMe)];

    /// <summary>
    /// Milliseconds between device claim updates.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("300000")]
    public int DeviceClaimsUpdateInterval => (int)this[nameof(DeviceClaimsUpdateInterval)];

    /// <summary>
    /// Milliseconds a device script may run.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("10000")]
    public int RunScriptTimeout => (int)this[nameof(RunScriptTimeout)];

    /// <summary>
    /// The default False leaves scripts enabled unless the application config says otherwise.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("False")]
    public bool ScriptsDisabled => (bool)this[nameof(ScriptsDisabled)];
}
