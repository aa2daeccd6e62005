using System;
using System.Collections.Generic;
using CommandLine;

namespace WindowsShared.CommandLine
{
    public class WindowsParserResult<T0, T1, T2>
    {
        public ParserResult<object> InnerParsed { get; }

        public WindowsParserResult(ParserResult<object> innerParsed)
        {
            InnerParsed = innerParsed;
        }

        public int MapResult(Func<T0, int> f0, Func<T1, int> f1, Func<T2, int> f2, Func<IEnumerable<Error>, int> onErrors)
        {
            return InnerParsed.MapResult(f0, f1, f2, onErrors);
        }
    }
}
