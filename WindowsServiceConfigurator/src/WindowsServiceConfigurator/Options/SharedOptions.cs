/*
 * Options common to every verb; the Json flag makes ProcessCommand print the raw reply contract as
 * indented JSON instead of text sections.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    public class SharedOptions : WindowsOptions
    {
        [Option('j', "json", Required = false, Default = false, HelpText = "Information returned is in JSON format and no 'Press any key to continue' prompt.")]
        public bool Json { get; set; }

        /// <summary>
        /// The new modifier hides the base member of the same name.
        /// </summary>
        protected static new IEnumerable<Example> SharedExamples => WindowsOptions.WindowsExamples<SharedOptions>();
    }
}
