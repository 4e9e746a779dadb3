/*
 * Declares the "get" verb for the command-line parser. Three boolean switches choose whether
 * status, configuration or per-site details are requested. The usage examples extend the shared
 * ones for help output.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options
{
	[Verb("get", HelpText = "Retrieve information about the running service.")]
	public class GetOptions : SharedOptions
	{
		/// <summary>
		/// Hides the base Examples with new, so help for this verb shows the shared examples (none
		/// at the root) followed by these two.
		/// </summary>
		[Usage]
		public new static IEnumerable<Example> Examples
		{
			get
			{
				return SharedOptions.Examples.Concat(new List<Example>
				{
					new Example("Get the current status ('connected', 'idle' etc.) for service",
						new GetOptions { Status = true }),

					new Example("Get the current configuration used for service",
						new GetOptions { Configuration = true })
				});
			}
		}

		[Option('s', "status", Required = false, Default = null, HelpText = "Display status information such as 'connected', errors etc.")]
		public bool Status { get; set; }

		[Option('c', "config", Required = false, Default = null, HelpText = "Display the current configuration used for the service.")]
		public bool Configuration { get; set; }

		[Option('d', "details", Required = false, Default = null, HelpText = "Display details about all sites, connected gateways and entitlements.")]
		public bool Details { get; set; }
	}
}
