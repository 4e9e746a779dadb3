using System.Text.RegularExpressions;
using System.Xml;
using Shared.Debug;

namespace Shared.Utility;

public static class GeneralUtils
{
    /// <summary>
    /// The first capture group of the pattern's first match in the input, or null when there is
    /// no match or the group is empty.
    /// </summary>
    public static string? Parse(string? input, string pattern)
    {
        if (input == null)
        {
            return null;
        }

        var match = Regex.Match(input, pattern);
        return match.Success && match.Groups.Count > 1 && match.Groups[1].Length > 0 ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Loads XML text without resolving DTDs or external entities. Text that is not XML gives an
    /// empty document, so callers' queries find nothing.
    /// </summary>
    public static XmlDocument ToXmlDocument(string? xml)
    {
        var document = new XmlDocument { XmlResolver = null };
        if (string.IsNullOrEmpty(xml))
        {
            return document;
        }

        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            document.Load(reader);
        }
        catch (XmlException e)
        {
            Log.Debug($"Text is not XML: {e.Message}");
            document = new XmlDocument { XmlResolver = null };
        }

        return document;
    }
}
