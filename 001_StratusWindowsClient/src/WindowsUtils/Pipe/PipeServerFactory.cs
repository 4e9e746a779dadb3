/*
 * Builds access-controlled named pipe servers. The constructor stores a name, a list of access
 * rules and options; each Create call turns the rules into a PipeSecurity, opens a new pipe stream
 * with it, wraps it in a PipeServer and starts it unless told not to. The two static properties
 * supply common rules.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

/// <inheritdoc />
/// <summary>
/// Windows pipes only
/// </summary>
[SupportedOSPlatform("windows")]
internal class PipeServerFactory : IServiceServerCommunicationFactory
{
    private string _pipeName;
    private List<PipeAccessRule> _accessRules;
    private string _debugName;
    private string _allowedUser;
    private PipeConnectionAuthorizer _connectionAuthorizer;

    public PipeServerFactory(string pipeName, List<PipeAccessRule> accessRules, string debugName = "pipeServer", string allowedUser = null, PipeConnectionAuthorizer connectionAuthorizer = null)
    {
        _pipeName = pipeName;
        _accessRules = accessRules;
        _debugName = debugName;
        _allowedUser = allowedUser;
        _connectionAuthorizer = connectionAuthorizer;
    }

    /// <summary>
    /// Each get returns a new rule granting full control to the built-in Administrators group.
    /// </summary>
    public static PipeAccessRule AdminAccessRule
    {
        get {
            return new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow
                );
        }
    }
    
    /// <summary>
    /// Read and write, without full control, for interactively logged-on users.
    /// </summary>
    public static PipeAccessRule UserAccessRule =>
        new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow
            );

    public ICommunicationServer Create(string workingDirectory = null, bool start = true)
    {
        var sec = new PipeSecurity();

        // Rules are added in list order; an empty list gives a pipe with no allow entries.
        foreach (var rule in _accessRules)
        {
            sec.AddAccessRule(rule);
        }

        // One instance only, so a second server with this name cannot be created while this one
        // exists; zero buffer sizes leave sizing to the system, and the handle is not inherited by
        // child processes.
        var pipeServerStream = NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.InOut,
            1, // Max server instances
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0, // Input buffer size
            0, // Output buffer size
            sec,
            HandleInheritability.None);

        var serverFactory = new PipeServer(pipeServerStream, _debugName, _allowedUser, _connectionAuthorizer);
        Log.Debug($"Creating PipeServer with name '{_pipeName}'");

        // Passing start: false lets a caller subscribe to connection events before any client can
        // connect.
        if (start)
        {
            serverFactory.Start();
        }
        
        return serverFactory;
    }
}
