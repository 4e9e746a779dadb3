namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.dns_setting</b> entity.
/// </summary>
public static class EvsatixDnsSettingAttributes
{
    /// <summary>Number of DNS settings.
    /// </summary>
    public const string EVSATIX_DNS_SETTING_COUNT = "evsatix.dns_setting.count";
}
