using System;
using System.Collections.Generic;
using CommandLine;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// The parsed verb, with CommandLine's WithParsed/WithNotParsed as instance methods.
    /// </summary>
    public class WindowsInnerParsed
    {
        public ParserResult<object> Result { get; }

        public WindowsInnerParsed(ParserResult<object> result)
        {
            Result = result;
        }

        public WindowsInnerParsed WithParsed<T>(Action<T> action)
        {
            Result.WithParsed(action);
            return this;
        }

        public WindowsInnerParsed WithNotParsed(Action<IEnumerable<Error>> action)
        {
            Result.WithNotParsed(action);
            return this;
        }
    }
}
