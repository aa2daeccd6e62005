using System;
using System.IO;
using CommandLine;

namespace WindowsShared.CommandLine
{
    public static class WindowsCommandLineParser
    {
        public static WindowsParserResult<T0, T1, T2> Parse<T0, T1, T2>(string[] args, TextWriter helpWriter)
        {
            return new WindowsParserResult<T0, T1, T2>(Parse(args, helpWriter, typeof(T0), typeof(T1), typeof(T2)));
        }

        public static ParserResult<object> Parse(string[] args, TextWriter helpWriter, params Type[] verbs)
        {
            using var parser = new Parser(settings =>
            {
                settings.HelpWriter = helpWriter;
                settings.CaseInsensitiveEnumValues = true;
            });

            return parser.ParseArguments(args, verbs);
        }
    }
}
