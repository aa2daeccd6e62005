/*
 * Turns the service's reply to send-config into printable sections. Results are split by their
 * Success flag into a Success list and then a Failure list. Each list becomes a bulleted section
 * of Response strings and is added only when non-empty. A reply with no results at all yields a
 * single Failure section instead, so the output always holds at least one section.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    internal static class ConfigurationContractPrint
    {
        public static ConsoleOutput GetOutput(ConfigurationResponseContract contract)
        {
            Log.Debug($"Contract: {contract}");

            var sections = new List<ConsoleOutputSection>();

            // Example: results ok A, failed B, ok C give Success [A, C] and Failure [B];
            // ProcessCommand then exits with 78 because a Failure section exists.
            var successes = contract.Results.FindAll(resultContract => resultContract.Success)
                .Select(resultContract => resultContract.Response).ToList();

            if (successes.Count > 0)
            {
                sections.Add(SuccessSection(successes));
            }

            var failures = contract.Results.FindAll(resultContract => !resultContract.Success)
                .Select(resultContract => resultContract.Response).ToList();

            if (failures.Count > 0)
            {
                sections.Add(FailureSection(failures));
            }

            // Reached only when Results is empty, since every result lands in exactly one of the
            // two lists.
            if (successes.Count + failures.Count == 0)
            {
                Log.Info("No valid configuration option provided.");

                sections.Add(FailureSection(new List<string>()
                {
                    "No valid configuration option provided.",
                }));
            }

            return new ConsoleOutput()
            {
                Sections = sections,
            };
        }

        private static ConsoleOutputSection SuccessSection(List<string> successes)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Success",
                Items = successes,
            };
        }

        private static ConsoleOutputSection FailureSection(List<string> failures)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Failure",
                Items = failures,
            };
        }
    }
}
