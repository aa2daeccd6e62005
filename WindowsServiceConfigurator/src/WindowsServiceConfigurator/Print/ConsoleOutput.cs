/*
 * Ordered list of sections that ContractPrinter prints top to bottom.
 */
using System.Collections.Generic;

namespace WindowsServiceConfigurator.Print
{
    internal class ConsoleOutput
    {
        public List<ConsoleOutputSection>? Sections { get; set; }
    }
}
