/*
 * One titled block of lines; items print either bulleted with a dash or raw, and Raw is the
 * default.
 */
using System.Collections.Generic;

namespace WindowsServiceConfigurator.Print
{
    internal class ConsoleOutputSection
    {
        internal enum SectionPrintMode
        {
            Bullets,
            Raw
        }

        public string? Name { get; set; }
        public List<string>? Items { get; set; }

        public SectionPrintMode PrintMode { get; set; } = SectionPrintMode.Raw;
    }
}
