/*
 * Builds the output for get --status: a Status section that always comes first, plus an Errors
 * section only when the reply lists at least one error.
 */
using System.Collections.Generic;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    internal static class StatusContractPrint
    {
        public static ConsoleOutput GetOutput(StatusContract contract)
        {
            Log.Debug($"Contract: {contract}");

            var sections = new List<ConsoleOutputSection>()
            {
                ConnectionStatusSection(contract.Status)
            };

            if (contract.Errors != null && contract.Errors.Count > 0)
            {
                sections.Add(ErrorMessageSection(contract.Errors));
            }

            return new ConsoleOutput()
            {
                Sections = sections,
            };
        }

        /// <summary>
        /// Left in the default Raw mode, so the status prints without a dash, e.g. "[  STATUS  ]"
        /// followed by "connected"; a null status prints an empty line.
        /// </summary>
        private static ConsoleOutputSection ConnectionStatusSection(string? status)
        {
            return new ConsoleOutputSection()
            {
                Name = "Status",
                Items = new List<string>()
                {
                    status!
                },
            };
        }

        /// <summary>
        /// ProcessCommand treats an Errors section with items as a failure, so any reported error
        /// makes the exit code 78.
        /// </summary>
        private static ConsoleOutputSection ErrorMessageSection(List<string> errors)
        {
            return new ConsoleOutputSection()
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Errors",
                Items = errors,
            };
        }
    }
}
