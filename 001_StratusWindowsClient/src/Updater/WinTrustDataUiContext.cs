namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// UI context codes, Execute (0) or Install (1), backed by uint.
    /// </summary>
    public enum WinTrustDataUiContext : uint
    {
        Execute = 0x00000000,
        Install = 0x00000001
    }
}
