using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CommandLine;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// Wraps the library's parse result with the help text built for it. When the command line was
    /// not parsed (no verb, version or help requested, or an error) the help text is written to the
    /// output before the not-parsed function runs.
    /// </summary>
    public class WindowsParser<T>
    {
        private readonly string _helpText;
        private readonly TextWriter _output;
        private readonly Type[] _verbTypes;

        public WindowsParser(WindowsParsedResult result, ParserResult<T> innerParsed, string helpText, TextWriter output, Type[] verbTypes)
        {
            Result = result;
            InnerParsed = innerParsed;
            _helpText = helpText;
            _output = output;
            _verbTypes = verbTypes;
        }

        public WindowsParsedResult Result { get; }

        public ParserResult<T> InnerParsed { get; }

        public Task<TResult> MapResultAsync<TResult>(Func<T, Task<TResult>> parsedFunc,
            Func<IEnumerable<Error>, Task<TResult>> notParsedFunc)
        {
            if (InnerParsed is Parsed<T> parsed)
            {
                return parsedFunc(parsed.Value);
            }

            _output.WriteLine(_helpText);
            return notParsedFunc(((NotParsed<T>)InnerParsed).Errors);
        }

        /// <summary>
        /// Each function belongs to the verb type given at the same position to the parse call.
        /// </summary>
        public Task<TResult> MapResultAsync<TResult>(Func<dynamic, Task<TResult>> parsedFunc1,
            Func<dynamic, Task<TResult>> parsedFunc2, Func<dynamic, Task<TResult>> parsedFunc3,
            Func<IEnumerable<Error>, Task<TResult>> notParsedFunc)
        {
            var parsedFuncs = new[] { parsedFunc1, parsedFunc2, parsedFunc3 };
            return MapResultAsync(value => parsedFuncs[Array.IndexOf(_verbTypes, value.GetType())](value), notParsedFunc);
        }
    }
}
