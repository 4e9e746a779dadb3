using System.Xml;

namespace Shared.Utility;

public static class XmlExtensions
{
    /// <summary>
    /// The nodes matching the XPath, with the prefixes it uses mapped by namespaces
    /// (prefix to namespace URI).
    /// </summary>
    public static IEnumerable<XmlNode> Select(this XmlDocument document, string xpath, IDictionary<string, string> namespaces)
    {
        var namespaceManager = new XmlNamespaceManager(document.NameTable);
        foreach (var (prefix, uri) in namespaces)
        {
            namespaceManager.AddNamespace(prefix, uri);
        }

        return document.SelectNodes(xpath, namespaceManager)?.Cast<XmlNode>() ?? [];
    }

    public static string? GetAttributeValue(this XmlNode node, string attributeName)
    {
        return node.Attributes?[attributeName]?.Value;
    }

    public static XmlNode? FirstOrDefault(this XmlNodeList nodes)
    {
        return nodes.Count > 0 ? nodes[0] : null;
    }
}
