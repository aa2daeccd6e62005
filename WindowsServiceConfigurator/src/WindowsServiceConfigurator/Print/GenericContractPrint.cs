/*
 * Maps a success-only reply, used by both reset commands, to one bulleted section named Success or
 * Failure that holds a fixed message; a Failure section makes ProcessCommand exit with 78.
 */
using System.Collections.Generic;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    internal static class GenericContractPrint
    {
        public static ConsoleOutput GetOutput(GenericContract contract)
        {
            Log.Debug($"Contract: {contract}");

            // Only the Success flag is read; the message text is fixed.
            var successMessage = contract.Success ? "Operation completed successfully." : "Operation failed.";

            return new ConsoleOutput()
            {
                Sections = new List<ConsoleOutputSection>()
                {
                    new ConsoleOutputSection
                    {
                        PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                        Name = contract.Success ? "Success" : "Failure",
                        Items = new List<string>() {successMessage}
                    }
                },
            };
        }
    }
}
