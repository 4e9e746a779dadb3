using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public static class DnsSettingsExtensions
{
    public const string DefaultDomain = "default";

    public static List<string> ToDomains(this IEnumerable<DnsSettingsContract> dnsSettings)
    {
        return (dnsSettings ?? Array.Empty<DnsSettingsContract>())
            .SelectMany(dnsSetting => dnsSetting.Servers ?? [], (dnsSetting, server) =>
                FormatRoutingToken(server, dnsSetting.Domain))
            .ToList();
    }

    /// <summary>
    /// This keeps only settings with a non-empty IPv4 or IPv6 registration value. Unlike the other
    /// two methods it has no null fallback, so dnsSettings must not be null.
    /// </summary>
    public static List<DnsIpRegistration> ToDnsIpRegistrations(this IEnumerable<DnsSettingsContract> dnsSettings)
    {
        return dnsSettings
            .Where(dnsSetting => !string.IsNullOrEmpty(dnsSetting.RegisterTunIpv4ToActiveDirectory)
                             || !string.IsNullOrEmpty(dnsSetting.RegisterTunIpv6ToActiveDirectory))
            .Select(dnsSetting => new DnsIpRegistration
            {
                Domain = dnsSetting.Domain,
                Ipv4 = dnsSetting.RegisterTunIpv4ToActiveDirectory,
                Ipv6 = dnsSetting.RegisterTunIpv6ToActiveDirectory
            })
            .ToList();
    }

    public static (List<string> PlainDns, List<string> DomainDns, bool HasSpecificDomains) ToDomainsExt(
        this IEnumerable<DnsSettingsContract> dnsSettings)
    {
        List<string> plainDns = new();
        List<string> domainDns = new();
        bool hasSpecificDomains = false;

        foreach (DnsSettingsContract dnsSetting in dnsSettings ?? Array.Empty<DnsSettingsContract>())
        {
            // The case-insensitive match lowercases variants such as "DEFAULT" to the constant.
            bool isDefaultDomain = string.Equals(dnsSetting.Domain, DefaultDomain, StringComparison.OrdinalIgnoreCase);
            string routingDomain = isDefaultDomain ? DefaultDomain : dnsSetting.Domain;

            foreach (string server in dnsSetting.Servers ?? [])
            {
                domainDns.Add(FormatRoutingToken(server, routingDomain));

                if (isDefaultDomain)
                {
                    plainDns.Add(server);
                }
                else
                {
                    hasSpecificDomains = true;
                }
            }
        }

        return (plainDns, domainDns, hasSpecificDomains);
    }

    private static string FormatRoutingToken(string server, string domain)
    {
        string routingDomain = string.Equals(domain, DefaultDomain, StringComparison.OrdinalIgnoreCase)
            ? DefaultDomain
            : domain;
        return $"dns.server.{server}.{routingDomain}";
    }
}
