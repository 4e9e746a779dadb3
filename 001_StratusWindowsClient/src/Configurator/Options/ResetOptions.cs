/*
 * Declares the "reset" verb, with switches to clear the stored configuration or to make the
 * service reload. A derived variant keeps the same verb and switches but gives the service switch
 * a longer warning as its help text.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options
{
	[Verb("reset", HelpText = "Reset options for service.")]
	public class ResetOptions : SharedOptions
	{
		[Usage]
		public new static IEnumerable<Example> Examples
		{
			get
			{
				return SharedOptions.Examples.Concat(new List<Example>
				{
					new Example("Reset the configuration used for service",
						new ResetOptions { Configuration = true }),

					new Example("Reload the service",
						new ResetOptions { Service = true })
				});
			}
		}

		[Option('c', "config", Required = false, Default = null, HelpText = "Reset current configuration for service")]
		public bool Configuration { get; set; }

		/// <summary>
		/// Virtual so the derived options can re-declare the attribute with different help text; in
		/// both classes the value is a plain auto-property.
		/// </summary>
		[Option('s', "service", Required = false, Default = null, HelpText = "Reset service to make it reload configuration, reconnect etc.")]
		public virtual bool Service { get; set; }
	}

	[Verb("reset", HelpText = "Reset options for service.")]
	public class ResetPlapOptions : ResetOptions
	{
		[Option('s', "service", Required = false, Default = null, HelpText = "Reset service to make it reload configuration. This will break the connection to the Collective and requires the user to log in again.")]
		public override bool Service { get; set; }
	}
}
