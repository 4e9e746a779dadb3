/*
 * Exposes a JSON-RPC "update" method that logs the received contract and passes its path to the
 * injected installer, returning the installer's result, or false without calling it when the path
 * is null.
 */
using Shared.Debug;
using Shared.Utility;
using Json = Shared.Utility.Json;
using Stratus.WindowsClient.Updater.Contracts;

namespace Stratus.WindowsClient.Updater.Service;

public class ClientJsonRpcService(IInstaller installer)
{
    [StreamJsonRpc.JsonRpcMethod("update", UseSingleObjectParameterDeserialization = true)]
    public bool update(UpdateContract updateContract)
    {
        Log.Debug($"Received update request with contract: '{Json.Serializer.ToJson(updateContract)}'");

        if (updateContract.Path is not null)
        {
            return installer.RunFromPath(updateContract.Path);
        }

        Log.Warn("Update contract path is null.");
        return false;
    }
}
