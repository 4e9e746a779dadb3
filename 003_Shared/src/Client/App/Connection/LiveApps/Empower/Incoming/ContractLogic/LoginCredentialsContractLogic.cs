/*
 * Fills a CredentialsLoginAction from a credentials request: the username, both flags, and a
 * password that is decrypted first when a crypto key was passed to the constructor. The password
 * reaches the action as UTF-8 bytes inside SecureBytes.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey = null) :
        EmpowerLoginActionContractLogic<LoginCredentialsContract, CredentialsLoginAction>(contract)
{
    protected override Task SetLoginActionDataAsync(CredentialsLoginAction action, LoginCredentialsContract contract)
    {
        action.Username = contract.Username;

        var decryptedPassword = GetPassword(contract.Password);
        // A null password produces SecureBytes built from null.
        action.Password = new SecureBytes(decryptedPassword is null ? null : Encoding.UTF8.GetBytes(decryptedPassword));

        action.RememberMe = contract.RememberMe;
        action.UseStoredCredentials = contract.UseStoredCredentials;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the input unchanged when the input or the key is null, or when decryption throws, so
    /// a value that fails to decrypt is used as given.
    /// </summary>
    private string? GetPassword(string? password)
    {
        if (password is null || cryptoKey is null)
        {
            return password;
        }

        try
        {
            return Crypto.DecryptUsingKey(password, cryptoKey);
        }
        catch (Exception)
        {
            return password;
        }
    }
}
