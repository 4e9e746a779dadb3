/*
 * Stores, reads and deletes secrets in the Windows Credential Manager as generic credentials
 * persisted for the local computer, each addressed by a target string made of a prefix and a key.
 * The static methods keep per-profile username and password pairs and per-id certificate pins,
 * while the instance methods keep arbitrary values under the constructor's prefix and can rename
 * or delete whole groups of them by wildcard. Each call builds and disposes its own Credential, so
 * the only state shared between calls is what Credential Manager itself holds.
 */
using CredentialManagement;
using Shared.Client.Tokens;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// The prefix applies only to the instance methods. The static methods build their targets with a
/// fixed "Evsatix:" prefix.
/// </summary>
public class Keychain(string targetPrefix = "Evsatix:")
{
	/// <summary>
	/// Written as the username of every pin entry, so only the password part carries the pin data.
	/// </summary>
	private const string CertificatePinName = "EvsatixCertificatePin";


	public static void StoreCredentials(Credentials clientCredentials, string profileId)
	{
		var (username, password) = clientCredentials;

		// The target is "Evsatix:Credentials" plus the profile id with no separator, so profile
		// "42" is stored as "Evsatix:Credentials42", and the get and remove methods must build the
		// identical string.
		using var credential = new Credential
		{
			Type = CredentialType.Generic,
			PersistanceType = PersistanceType.LocalComputer,
			Username = username,
			Password = password,
			Target = "Evsatix:Credentials" + profileId
		};

		credential.Save();
	}

	public static Credentials GetCredentials(string profileId)
	{
		using Credential credential = new() { Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Target = "Evsatix:Credentials" + profileId };

		credential.Load();

		// A missing username or password comes back as an empty string rather than null, so
		// callers always get both fields set.
		string username = "";

		if (credential.Username != null)
		{
			username = credential.Username;
		}

		string password = "";
		if (credential.Password != null)
		{
			password = credential.Password;
		}

		return new Credentials(username, password);
	}

	public static void RemoveCredentials(string profileId)
	{
		using Credential credential = new() { Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Target = "Evsatix:Credentials" + profileId };

		credential.Load();
		credential.Delete();
	}

	public static void StoreCertificatePin(string id, string data)
	{
		using Credential credential = new()
		{
			Type = CredentialType.Generic,
			PersistanceType = PersistanceType.LocalComputer,
			Username = CertificatePinName,
			Password = data,
			Target = "Evsatix:CertificatePin" + id
		};
		credential.Save();
	}

	public static string GetCertificatePin(string id)
	{
		using Credential credential = new() { Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Target = "Evsatix:CertificatePin" + id };

		credential.Load();
		string password = "";
		if (credential.Password != null)
		{
			password = credential.Password;
		}

		return password;
	}

	public static void RemoveCertificatePin(string id)
	{
		using Credential credential = new() { Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Target = "Evsatix:CertificatePin" + id };

		credential.Load();
		credential.Delete();
	}

	public void StoreCustomValue(string target, string value)
	{
		using Credential credential = new()
		{
			Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Password = value, Target = targetPrefix + target
		};
		credential.Save();
	}

	public string GetCustomValue(string target)
	{
		using Credential credential = new() { Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Target = targetPrefix + target };

		credential.Load();

		// Returns the loaded password as it is, without the empty-string fallback used by
		// GetCertificatePin.
		return credential.Password;
	}

	public void RemoveCustomValue(string target)
	{
		using Credential credential = new() { Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Target = targetPrefix + target };

		credential.Load();
		credential.Delete();
	}

	/// <summary>
	/// Rename all secrets with old prefix to new prefix
	/// </summary>
	public void RenameKeys(string oldPrefix, string newPrefix)
	{
		// Matches every target that starts with the instance prefix plus oldPrefix: for example,
		// "Evsatix:" and "A" give "Evsatix:A*", and "Evsatix:Akey" becomes "Evsatix:Bkey" when
		// newPrefix is "B".
		using var credentialSet = new CredentialSet(targetPrefix + oldPrefix + "*");

		credentialSet.Load();

		foreach (Credential credential in credentialSet)
		{
			string newName = credential.Target.Replace(oldPrefix, newPrefix);

			Log.Info($"Renaming credential '${credential.Target}' to '${newName}'.");

			// The old entry is deleted before the target changes, and the loaded username and
			// password stay on the object, so Save writes them under the new name.
			credential.Delete();
			credential.Target = newName;
			credential.Save();
		}
	}

	public void Wipe()
	{
		// Removes every credential under the instance prefix, which includes the entries written
		// by the static methods when the prefix is "Evsatix:".
		using var credentialSet = new CredentialSet(targetPrefix + "*");
		credentialSet.Load();

		foreach (Credential credential in credentialSet)
		{
			credential.Delete();
		}
	}
}
