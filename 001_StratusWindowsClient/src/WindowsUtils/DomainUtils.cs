/*
 * Asks netapi32 about this machine's join state through two separate queries. Each query frees the
 * buffer the system allocated before it returns. IsInDomain reads only the join status and
 * discards the returned name. GetAzureDomainInfo copies the returned record into a managed struct
 * and reads its join type and tenant id from that copy.
 */
using System;
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.WindowsUtils;

/// <summary>
/// Reports whether this machine is joined to an Active Directory domain (netapi32
/// NetGetJoinInformation) or to Azure AD (NetGetAadJoinInformation).
/// </summary>
public static class DomainUtils
{
    /// <summary>
    /// NETSETUP_JOIN_STATUS value for a machine joined to a domain; a workgroup or an unjoined
    /// machine gets other values and so counts as not in a domain.
    /// </summary>
    private const int NetSetupDomainName = 3;
    /// <summary>
    /// DSREG_JOIN_TYPE value for a device join; a workplace-registered account has a different
    /// value and so is reported as not joined.
    /// </summary>
    private const int DsregDeviceJoin = 1;

    /// <summary>
    /// Field order and types must match DSREG_JOIN_INFO, because PtrToStructure copies the native
    /// record field by field in this order; the string fields are read as Unicode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DsregJoinInfo
    {
        public int joinType;
        public IntPtr pJoinCertificate;
        public string pszDeviceId;
        public string pszIdpDomain;
        public string pszTenantId;
        public string pszJoinUserEmail;
        public string pszTenantDisplayName;
        public string pszMdmEnrollmentUrl;
        public string pszMdmTermsOfUseUrl;
        public string pszMdmComplianceUrl;
        public string pszUserSettingSyncUrl;
        public IntPtr pUserInfo;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int bufferType);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetAadJoinInformation(string tenantId, out IntPtr joinInfo);

    [DllImport("netapi32.dll")]
    private static extern void NetFreeAadJoinInformation(IntPtr joinInfo);

    public static bool IsInDomain()
    {
        // A nonzero return is an error code, and the machine then counts as not in a domain.
        if (NetGetJoinInformation(null, out IntPtr name, out int status) != 0)
        {
            return false;
        }

        // Only the status is needed, so the name buffer is released right away.
        NetApiBufferFree(name);
        return status == NetSetupDomainName;
    }

    /// <summary>
    /// Whether the device is Azure AD joined (not only a registered workplace account), and the
    /// tenant id it is joined to.
    /// </summary>
    public static (bool isAzureAdJoined, string azureTenantId) GetAzureDomainInfo()
    {
        // A success code with a null pointer means there is no join information, and it is treated
        // like a failure.
        if (NetGetAadJoinInformation(null, out IntPtr joinInfoPtr) != 0 || joinInfoPtr == IntPtr.Zero)
        {
            return (false, null);
        }

        try
        {
            DsregJoinInfo joinInfo = Marshal.PtrToStructure<DsregJoinInfo>(joinInfoPtr);
            return joinInfo.joinType == DsregDeviceJoin ? (true, joinInfo.pszTenantId) : (false, null);
        }
        finally
        {
            // PtrToStructure has already copied the tenant id into a managed string, so freeing
            // the native record here leaves the returned value intact.
            NetFreeAadJoinInformation(joinInfoPtr);
        }
    }
}
