/*
 * Holds the options every verb inherits, which are configurator log level and JSON output. A
 * subclass adds those shared by both set verbs, the client log level and the profile link. Each
 * level exposes a static Examples property that concatenates its parent's list, so help examples
 * accumulate down the hierarchy.
 */
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Configurator.Options
{
	public class SharedOptions
	{
		[Usage]
		protected static IEnumerable<Example> Examples
		{
			// Returns a fresh empty list that seeds every derived verb's example chain.
			get { return new List<Example>(); }
		}

		[Option("configuratorloglevel", Required = false, Default = null, HelpText = "Specify configurator loglevel (\"info\", \"debug\", \"trace\")")]
		public string? ConfiguratorLogLevel { get; set; }

		/// <summary>
		/// Defaults to false, so output stays human-readable and the help text's continue prompt
		/// applies unless -j is given.
		/// </summary>
		[Option('j', "json", Required = false, Default = false, HelpText = "Information returned is in JSON format and no 'Press any key to continue' prompt.")]
		public bool Json { get; set; }
	}

	public class SharedSetOptions : SharedOptions
	{
		[Usage]
		protected new static IEnumerable<Example> Examples
		{
			get
			{
				return SharedOptions.Examples.Concat(new List<Example>
				{
					new Example("Set client debug log level",
						new SharedSetOptions { LogLevel = "debug" }),

					new Example("Set profile link",
						new SharedSetOptions { Profile = "https://controllerurl.com" })
				});
			}
		}

		[Option('l', "loglevel", Required = false, Default = null, HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")")]
		public string? LogLevel { get; set; }

		[Option('o', "profile", Required = false, Default = null, HelpText = "Set the profile link to use during sign-in.")]
		public string? Profile { get; set; }
	}
}
