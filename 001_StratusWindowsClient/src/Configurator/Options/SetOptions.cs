/*
 * Declares the "set" verb in two forms. One adds sign-in credentials, a p12/pfx certificate path
 * and password, and a Local Computer store certificate name on top of the shared log level and
 * profile options; the other adds nothing beyond the shared options. All added values are optional
 * strings left null when not given, so consumers can tell an unset option from an empty one.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options
{
	[Verb("set", HelpText = "Set configuration options for service.")]
	public class SetOptions : SharedSetOptions
	{
		[Usage]
		public new static IEnumerable<Example> Examples
		{
			get
			{
				return SharedSetOptions.Examples.Concat(new List<Example>
				{
					new Example("Set credentials used for service to connect to Evsatix SDP",
						new SetOptions { Username = "bob", Password = "pass" }),

					new Example("Set authentication certificate and password to connect to Evsatix SDP",
						new SetOptions { AuthenticationCertificatePath = @"C:\certs\cert.p12", AuthenticationCertificatePassword = "pass" })
				});
			}
		}

		[Option('u', "username", Required = false, Default = null, HelpText = "Set username to use when signing in to identity provider using credentials.")]
		public string? Username { get; set; }

		[Option('p', "password", Required = false, Default = null, HelpText = "Set password to use when signing in to identity provider using credentials.")]
		public string? Password { get; set; }

		[Option('a', "authenticationcertificatepath", Required = false, Default = null, HelpText = "Set the absolute path to the certificate p12/pfx file to be used in certificate authentication.")]
		public string? AuthenticationCertificatePath { get; set; }

		[Option('b', "authenticationcertificatepassword", Required = false, Default = null, HelpText = "Set the password for the certificate p12/pfx file to be used in certificate authentication.")]
		public string? AuthenticationCertificatePassword { get; set; }

        /// <summary>
        /// The help text says this overrides the p12/pfx file, but nothing here enforces that; the
        /// precedence is decided wherever these options are consumed.
        /// </summary>
        [Option('m', "localcomputercertificatename", Required = false, Default = null, HelpText = "Set the simple subject name of the certificate in the Local Computer certificate store to be used in certificate authentication. Enter any value to get the list of available certificates. Overrides the p12/pfx file.")]
        public string? LocalComputerCertificateName { get; set; }
    }

    /// <summary>
    /// Carries only the inherited shared set options: log level, profile, configurator log level
    /// and JSON output.
    /// </summary>
    [Verb("set", HelpText = "Set configuration options for service.")]
    public class SetPlapOptions : SharedSetOptions
	{
	}
}
