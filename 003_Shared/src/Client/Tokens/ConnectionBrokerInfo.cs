/*
 * Name and host of a connection broker; ToString prints Name under the label "Id".
 */
namespace Shared.Client.Tokens;

public class ConnectionBrokerInfo
{
    #region Properties

    public string Name { get; set; }
    public string Host { get; set; }

    #endregion

    #region .ctor

    public override string ToString() => "Id: " + Name + ", Host: " + Host;

    #endregion
}
