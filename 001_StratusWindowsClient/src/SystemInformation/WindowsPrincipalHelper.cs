using System.Runtime.InteropServices;
using System.Security.Principal;
using Shared.Debug;

namespace Stratus.WindowsClient.SystemInformation;

public static class WindowsPrincipalHelper
{
	private enum TokenInformationClass
	{
		TokenUser = 1,
		TokenGroups = 2,
		TokenPrivileges = 3,
		TokenOwner = 4,
		TokenPrimaryGroup = 5,
		TokenDefaultDacl = 6,
		TokenSource = 7,
		TokenType = 8,
		TokenImpersonationLevel = 9,
		TokenStatistics = 10,
		TokenRestrictedSids = 11,
		TokenSessionId = 12,
		TokenGroupsAndPrivileges = 13,
		TokenSessionReference = 14,
		TokenSandBoxInert = 15,
		TokenAuditPolicy = 16,
		TokenOrigin = 17,
		TokenElevationType = 18,
		TokenLinkedToken = 19,
		TokenElevation = 20,
		TokenHasRestrictions = 21,
		TokenAccessInformation = 22,
		TokenVirtualizationAllowed = 23,
		TokenVirtualizationEnabled = 24,
		TokenIntegrityLevel = 25,
		TokenUiAccess = 26,
		TokenMandatoryPolicy = 27,
		TokenLogonSid = 28,
		MaxTokenInfoClass = 29
	}

	private enum TokenElevationType
	{
		TokenElevationTypeDefault = 1,
		TokenElevationTypeFull,
		TokenElevationTypeLimited
	}

	[DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
	private static extern bool GetTokenInformation(nint tokenHandle, TokenInformationClass tokenInformationClass, nint tokenInformation, int tokenInformationLength, out int returnLength);

	/// <summary>
	/// Returns true if the process already runs elevated as an administrator, or if the token is a
	/// split UAC token that has a linked elevated counterpart.
	/// </summary>
	public static bool IsCurrentUserAdministrator()
	{
		WindowsIdentity identity = WindowsIdentity.GetCurrent();
		WindowsPrincipal principal = new(identity);
		bool isProcessElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);

		if (isProcessElevated)
		{
			return true;
		}

		// TOKEN_ELEVATION_TYPE is a 32-bit enum, so a buffer the size of one int is enough for
		// this query.
		int tokenInfLength = Marshal.SizeOf(typeof(int));
		nint tokenInformation = Marshal.AllocHGlobal(tokenInfLength);

		try
		{
			// We will read the token information based on the current process token which is given by the identity.Token property.
			nint processToken = identity.Token;
			// The same variable serves as the buffer length going in and the number of bytes
			// written coming out.
			bool success = GetTokenInformation(processToken, TokenInformationClass.TokenElevationType, tokenInformation, tokenInfLength, out tokenInfLength);

			// We cannot further determine the cause and can only say that the current user is not an admin user.
			if (!success)
			{
				Exception? exceptionForHr = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
				Log.Warn($"Error during windows token information retrieval. {exceptionForHr?.Message}");
				return false;
			}

			// TokenElevationType will give us the TOKEN_ELEVATION_TYPE enum value.
			TokenElevationType elevationType = (TokenElevationType)Marshal.ReadInt32(tokenInformation);

			// A limited token only exists for an administrator whose full rights are held back by
			// UAC, so it also counts as an administrator.
			switch (elevationType)
			{
				// This is the default token, if we landed up here without an explicit check we cannot be certain that we are not an admin user
				// that does not have elevated privileges. So, we take the safe path to mark this scenario as a false for an admin user.
				case TokenElevationType.TokenElevationTypeDefault:
					return false;
				// If this is the full token means that we are started a process with elevated privileges meaning that we are an admin user with
				// elevated privileges already granted.
				case TokenElevationType.TokenElevationTypeFull:
					return true;
				// If this is the limited token means that we are an admin user running without elevated privileges.
				case TokenElevationType.TokenElevationTypeLimited:
					return true;
				default:
					// We should never get here, but if we do we default to false as this is the safe path.
					return false;
			}
		}
		finally
		{
			// The buffer is freed on every return path, including the early return after a failed
			// token query.
			if (tokenInformation != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(tokenInformation);
			}
		}
	}
}
