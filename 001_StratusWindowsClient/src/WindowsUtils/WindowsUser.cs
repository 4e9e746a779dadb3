/*
 * Holds a Windows account's name and domain plus its signed-in flag. Flag changes are reported
 * through one static handler shared by every instance, with the changed user as sender.
 */
using System;

namespace Stratus.WindowsClient.WindowsUtils;

public class WindowsUser
{
    public static EventHandler<AvailabilityChangedEventArgs> AvailabilityChanged;

    public string Name { get; }
    public string Domain { get; }

    protected void OnAvailabilityChanged(object sender, AvailabilityChangedEventArgs e)
    {
        AvailabilityChanged?.Invoke(this, e);
    }

    bool _signedIn;

    public WindowsUser(string name, string domain)
    {
        Name   = name;
        Domain = domain;
    }

    public bool IsSignedIn
    {
        get => _signedIn;
        set
        {
            if (_signedIn == value) return;
            _signedIn = value;
            OnAvailabilityChanged(this, new AvailabilityChangedEventArgs(IsSignedIn));
        }
    }

    public string CreateUserString()
    {
        return CreateUserString(Name, Domain);
    }

    public static string CreateUserString(string user, string domain)
    {
        return (domain + '\\' + user).ToLower();
    }
}
