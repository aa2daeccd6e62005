/*
 * Lists the service's stored configuration as one bulleted Current Config section, with one line
 * per config entry's Response text.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    internal static class StoredConfigurationContractPrint
    {
        public static ConsoleOutput GetOutput(StoredConfigurationContract contract)
        {
            Log.Debug($"Contract: {contract}");
            
            return new ConsoleOutput()
            {
                Sections = new List<ConsoleOutputSection>()
                {
                    new ConsoleOutputSection()
                    {
                        // ProcessCommand does not count this section name as an error, so this
                        // command exits with 0 once printing succeeds.
                        PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                        Name = "Current Config",
                        Items = contract.Configs.Select(informationContract => informationContract.Response).ToList(),
                    }
                }
            };
        }
    }
}
