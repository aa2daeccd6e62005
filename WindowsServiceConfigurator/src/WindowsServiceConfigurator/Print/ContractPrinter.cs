/*
 * Writes a ConsoleOutput to standard output: one blank line, then for each section an upper-cased
 * bracketed heading and its lines, with a blank line between sections but none after the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsServiceConfigurator.Print
{
    internal static class ContractPrinter
    {
        public static void Print(ConsoleOutput consoleOutput)
        {
            PrintHeadingMargin();

            // Sections must be non-empty, because Last throws on an empty sequence; the check
            // below compares sections by reference.
            var lastSection = consoleOutput.Sections.Last();

            foreach (var section in consoleOutput.Sections)
            {
                PrintHeading(section.Name);
                PrintSections(section.Items, section.PrintMode);

                if (section != lastSection)
                    PrintHeadingMargin();
            }
        }

        private static void PrintHeading(string name)
        {
            // Example: the name Failure prints as "[  FAILURE  ]".
            PrintLine($"[  {name.ToUpper()}  ]");
        }

        private static void PrintSections(IEnumerable<string>? sectionItems, ConsoleOutputSection.SectionPrintMode printMode)
        {
            foreach (var line in sectionItems)
                PrintBullet(line, printMode);
        }

        private static void PrintBullet(string? line, ConsoleOutputSection.SectionPrintMode printMode)
        {
            switch (printMode)
            {
                case ConsoleOutputSection.SectionPrintMode.Bullets:
                    // A null item in bullet mode prints as "- ".
                    PrintLine("- " + line);
                    break;
                case ConsoleOutputSection.SectionPrintMode.Raw:
                default:
                    // Raw mode and any unlisted value print the item unchanged, and a null item as
                    // an empty line.
                    PrintLine(line ?? "");
                    break;
            }
        }

        private static void PrintHeadingMargin()
        {
            PrintLine("");
        }

        private static void PrintLine(string? output)
        {
            Console.WriteLine(output);
        }
    }
}
