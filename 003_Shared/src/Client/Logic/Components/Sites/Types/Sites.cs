/*
 * Wraps a string-keyed dictionary of site statuses; the parameterless constructor starts it empty,
 * not null.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types;

public class Sites(Dictionary<string, SiteStatus> statuses)
{
    public Dictionary<string, SiteStatus> Statuses { get; } = statuses;

    public Sites() : this(new Dictionary<string, SiteStatus>())
    {
    }
}
