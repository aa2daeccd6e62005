/*
 * Defines the set verb. Program.RunSetOptions copies each property here one to one into a
 * ConfigurationContract and sends it as send-config. The service's per-item results come back and
 * print as Success and Failure lists. When the contract reports itself empty, the command returns
 * -1 without contacting the service.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    [Verb("set", HelpText = "Set configuration options for service.")]
    public class SetOptions : SharedOptions
    {
        /// <summary>
        /// Every option is optional and null by default, so any subset can go in one call, for
        /// example only a username and password.
        /// </summary>
        [Option('o', "controllerurl", Required = false, Default = null, HelpText = "Set the profile link to use during sign in.")]
        public string? ControllerUrl { get; set; }

        [Option('u', "username", Required = false, Default = null, HelpText = "Set username to use when signing in to identity provider using credentials.")]
        public string? Username { get; set; }

        [Option('p', "password", Required = false, Default = null, HelpText = "Set password to use when signing in to identity provider using credentials.")]
        public string? Password { get; set; }

        [Option('a', "authenticationcertificatepath", Required = false, Default = null, HelpText = "Set the absolute path to the certificate p12/pfx file to be used in certificate authentication.")]
        public string? AuthenticationCertificatePath { get; set; }

        [Option('b', "authenticationcertificatepassword", Required = false, Default = null, HelpText = "Set the password for the certificate p12/pfx file to be used in certificate authentication.")]
        public string? AuthenticationCertificatePassword { get; set; }

        /// <summary>
        /// This tool only forwards the string inside the contract; no certificate listing or lookup
        /// happens in this process.
        /// </summary>
        [Option('m', "localcomputercertificatename", Required = false, Default = null, HelpText = "Set the simple subject name of the certificate in the Local Computer certificate store to be used in certificate authentication. Enter any value to get the list of available certificates. Overrides the p12/pfx file.")]
        public string? LocalComputerCertificateName { get; set; }

        /// <summary>
        /// Help examples; the second and third each set two options in a single call.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples =>
            WindowsOptions.CreateExamples<SetOptions>(new List<Example>
            {
                new Example("Set profile link", new SetOptions()
                {
                    ControllerUrl = "https://controllerurl.com"
                }),
                new Example("Set credentials used for service to connect to EvsaTix SDP", new SetOptions()
                {
                    Username = "bob",
                    Password = "pass"
                }),
                new Example("Set authentication certificate and password to connect to EvsaTix SDP", new SetOptions()
                {
                    AuthenticationCertificatePath = @"C:\certs\cert.p12",
                    AuthenticationCertificatePassword = "pass"
                }),
            });
    }
}
