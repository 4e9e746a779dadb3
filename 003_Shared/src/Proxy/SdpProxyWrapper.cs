/*
 * Binds the native sdp_proxy library through P/Invoke and declares the managed delegate types for
 * the callbacks around it. The IntPtr handle returned by sdp_proxy_new is the first argument of
 * every other function here. Through that handle a caller sets callbacks, listen hosts and port
 * ranges, gateways, routes, DNS, default proxy and PAC settings, and runs, stops, resets and frees
 * the proxy. Gateways and routes are linked by a long gateway id.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Proxy;

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);
public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
/// <summary>
/// The type is fully qualified because Sites names both a namespace segment and the type in
/// Shared.Client.Logic.Components.Sites.Types.
/// </summary>
public delegate void OnProxySiteStatusChangedDelegate(Shared.Client.Logic.Components.Sites.Types.Sites sites, string ip4, string ip6);
public delegate void OnUpdatePacDelegate(string pac, OsProxyConfig config);

public static class SdpProxyWrapper
{
    // Pinvoke declaration
    private const string DLLNAME = "sdp_proxy";

    /// <summary>
    /// StdCall delegates that native code calls back into. Each instance passed to the library must
    /// stay referenced from managed code for as long as the library may call it, because marshaling
    /// as a function pointer does not keep the delegate alive.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyLogCallback(string message, int level);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyErrorCallback(string message, IntPtr param);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyPacCallback(string pacurl);
    /// <summary>
    /// buf and len describe native memory. Read it into a managed array, for example with
    /// Marshal.Copy into a byte[len].
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VpnCloseCallback(long id, IntPtr param);

    /// <summary>
    /// The returned handle is opaque to managed code and is released through sdp_proxy_free.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_new")]
    public static extern IntPtr sdp_proxy_new();

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_logcallback")]
    public static extern long sdp_proxy_set_logcallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyLogCallback logCallback, int logLevel);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_errorcallback")]
    public static extern long sdp_proxy_set_errorcallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyErrorCallback errorCallback, IntPtr errparam);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_paccallback")]
    public static extern void sdp_proxy_set_paccallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyPacCallback pacCallback);

    /// <summary>
    /// port is a ushort (0 to 65535) and num an sbyte (-128 to 127), so a count above 127 cannot be
    /// passed.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_listen_port_range")]
    public static extern void sdp_proxy_set_listen_port_range(IntPtr p, ushort port, sbyte num);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_pac_listen_port_range")]
    public static extern void sdp_proxy_set_pac_listen_port_range(IntPtr p, ushort port, sbyte num);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_listen_host")]
    public static extern void sdp_proxy_set_listen_host(IntPtr p, string host);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_pac_listen_host")]
    public static extern void sdp_proxy_set_pac_listen_host(IntPtr p, string host);

    /// <summary>
    /// Registers two callback delegates, each with its own IntPtr parameter; both delegate
    /// instances need to stay referenced while the gateway exists.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_gateway")]
    public static extern long sdp_proxy_add_gateway(IntPtr p, string name, string ipv4, string ipv6, uint connectionHandler, [MarshalAs(UnmanagedType.FunctionPtr)] VpnCtrlCallback vpnCtrlCallback, IntPtr ctrlparam, [MarshalAs(UnmanagedType.FunctionPtr)] VpnCloseCallback vpnCloseCallback, IntPtr closeparam);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_del_gateway")]
    public static extern void sdp_proxy_del_gateway(IntPtr p, long gwId);

    /// <summary>
    /// A route is an ip string plus a separate cidr string tied to a gwId; deleting it takes the
    /// same three values.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_route")]
    public static extern void sdp_proxy_add_route(IntPtr p, string ip, string cidr, long gwId);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_del_route")]
    public static extern void sdp_proxy_del_route(IntPtr p, string ip, string cidr, long gwId);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_dns_server")]
    public static extern void sdp_proxy_add_dns_server(IntPtr p, string dns);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_excluded_route")]
    public static extern void sdp_proxy_add_excluded_route(IntPtr p, string ip, string cidr, long gwId);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_del_excluded_route")]
    public static extern void sdp_proxy_del_excluded_route(IntPtr p, string ip, string cidr, long gwId);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_dns_search_domain")]
    public static extern void sdp_proxy_add_dns_search_domain(IntPtr p, string search);

    /// <summary>
    /// Takes all DNS servers and all search domains as one string each, unlike the add functions
    /// that take one value per call.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_setup_dns_rewriter")]
    public static extern void sdp_proxy_setup_dns_rewriter(IntPtr p, string dnsServers, string dnsSearchDomains);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_default_proxy")]
    public static extern void sdp_proxy_set_default_proxy(IntPtr p, string defaultProxy);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_noproxy_regexp")]
    public static extern void sdp_proxy_add_noproxy_regexp(IntPtr p, string regex);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_current_pac_script")]
    public static extern void sdp_proxy_set_current_pac_script(IntPtr p, string pacScript);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_update_current_pac_script")]
    public static extern void sdp_proxy_update_current_pac_script(IntPtr p, string pacScript);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_run")]
    public static extern int sdp_proxy_run(IntPtr p);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_stop")]
    public static extern void sdp_proxy_stop(IntPtr p);

    /// <summary>
    /// After this call the handle must not be passed to any other function here.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_free")]
    public static extern void sdp_proxy_free(IntPtr p);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_reset")]
    public static extern void sdp_proxy_reset(IntPtr p);
}
