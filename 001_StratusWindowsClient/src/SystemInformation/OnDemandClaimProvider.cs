/*
 * Answers device-claim queries against the local Windows system: whether a named service is
 * running, the display names of all installed services, and whether a registry key exists or what
 * value it holds, reading the registry through its 64-bit view.
 */
using Microsoft.Win32;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.WindowsUtils.Registry;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;

namespace Stratus.WindowsClient.SystemInformation
{
  public class OnDemandClaimProvider : DefaultOnDemandClaimProvider
  {
    public override bool ServiceRunning(string serviceName)
    {
      try
      {
        using ServiceController serviceController = new(serviceName);
        // A service name that is not installed makes the status lookup throw
        // InvalidOperationException, which is reported as not running.
        return serviceController.Status is ServiceControllerStatus.Running;
      }
      catch (InvalidOperationException)
      {
        return false;
      }
    }

    public override ComparableList ServiceList()
    {
      ComparableList serviceList;
      try
      {
        serviceList = new ComparableList(
          ServiceController.GetServices().Select(service => service.DisplayName).ToList()
        );
      }
      catch (Win32Exception)
      {
        // A failed service enumeration yields an empty list instead of an error.
        serviceList = new ComparableList(new List<string>());
      }

      return serviceList;
    }

    public override bool RegExists(string path)
    {
      RegistryQuery query = new(path);
      return RegistryManager.RegKeyExists(query, RegistryView.Registry64);
    }

    public override string? RegQuery(string path)
    {
      RegistryQuery query = new(path);
      return RegistryManager.ReadRegValue(query, RegistryView.Registry64);
    }
  }
}
