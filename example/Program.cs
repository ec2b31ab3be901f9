/*
 * Command-line entry point: it parses options, builds a Host on a simulated bench for the chosen
 * model, firmware and options, then prints the operation list or runs the named operations.
 * Operator input is read on a background thread. A line arrives either as a prompt answer through
 * ReadAnswer or, when no prompt waits and it is not a number, as an abort request sent to the
 * running operation. The exit code is 0 for list or when every operation passed, 1 when any did
 * not pass, and 2 for bad arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.CalTest.Common;
using Agilent.Simulation;

namespace MxgCalibration.Example
{
    public static class Program
    {
        private const string Usage =
@"usage: MxgCalibration.Example.exe list [options]
       MxgCalibration.Example.exe run <operation> [<operation> ...] [options]
options:
  --model <model>        DUT model number (default N5182B)
  --firmware <revision>  DUT firmware revision (default B.01.10)
  --options <list>       DUT option string (default 503,UNT,1EA,656)
  --workdir <folder>     working directory searched for Op<N>Serial.csv (default: the current folder)
  --flag <name>=<value>  a configuration flag, e.g. FullAutomation=ON, PADB=On, ""LF Channel=B""
Prompts take the number typed (also typed ahead); an empty line (Enter) asks the running operation to abort.";

        /// <summary>
        /// The operator's console input: a line typed while a prompt waits, or a number typed ahead, answers a prompt;
        /// any other line typed while an operation runs (Enter) asks that operation to abort.
        /// </summary>
        private class OperatorInput
        {
            private readonly TextReader mReader;
            /// <summary>
            /// Answers queue here, so a number typed ahead waits for the next prompt.
            /// </summary>
            private readonly BlockingCollection<string> mAnswers = new BlockingCollection<string>();
            /// <summary>
            /// Written by the thread that shows prompts and read by the reader thread; volatile
            /// makes each thread see the other's latest value.
            /// </summary>
            private volatile bool mPrompting;
            public event Action LineWhileRunning;

            public OperatorInput(TextReader reader)
            {
                mReader = reader;
            }

            public void Start()
            {
                var t = new Thread(() =>
                {
                    string line;
                    while ((line = mReader.ReadLine()) != null)
                    {
                        // "3" typed during an operation is kept as an answer, while an empty line
                        // or "x" raises LineWhileRunning, which does nothing when no handler is
                        // attached.
                        if (mPrompting || int.TryParse(line.Trim(), out int _)) mAnswers.Add(line);
                        else LineWhileRunning?.Invoke();
                    }
                    // After end of input, TryTake returns false once the queue is drained, and
                    // ReadAnswer turns that into null, which chooses the last button.
                    mAnswers.CompleteAdding();
                });
                // A background thread does not keep the process alive after Main returns while
                // ReadLine still waits on the console.
                t.IsBackground = true;
                t.Start();
            }

            public string ReadAnswer()
            {
                mPrompting = true;
                try
                {
                    return mAnswers.TryTake(out string line, Timeout.Infinite) ? line : null;
                }
                catch (InvalidOperationException)
                {
                    // Treated like end of input.
                    return null;
                }
                finally
                {
                    // Reset even on exception, so later lines count as abort requests again.
                    mPrompting = false;
                }
            }
        }

        public static int Main(string[] args)
        {
            string model = "N5182B", firmware = "B.01.10", options = "503,UNT,1EA,656", workdir = null;
            var flags = new List<KeyValuePair<string, string>>();
            var words = new List<string>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // ++i consumes the option's value; an option with no value after it makes
                    // args[++i] throw IndexOutOfRangeException, handled below as a usage error.
                    switch (args[i])
                    {
                        case "--model": model = args[++i]; break;
                        case "--firmware": firmware = args[++i]; break;
                        case "--options": options = args[++i]; break;
                        case "--workdir": workdir = args[++i]; break;
                        case "--flag":
                            // A limit of 2 keeps any later '=' in the value: "a=b=c" gives name
                            // "a" and value "b=c", and a flag with no '=' gets an empty value.
                            string[] kv = args[++i].Split(new[] { '=' }, 2);
                            flags.Add(new KeyValuePair<string, string>(kv[0], kv.Length > 1 ? kv[1] : ""));
                            break;
                        // The command word and operation numbers may appear anywhere among the
                        // options.
                        default: words.Add(args[i]); break;
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (words.Count == 0 || (words[0] != "list" && words[0] != "run") || (words[0] == "run" && words.Count < 2))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var input = new OperatorInput(Console.In);
            var host = new Host(new SimulatedBench(model, firmware, options), input.ReadAnswer, Console.Out);
            // Running is null between operations, so pressing Enter then has no effect.
            input.LineWhileRunning += () => host.Running?.RequestAbort();
            if (workdir != null) host.Configuration.WorkingDirectory = workdir;
            // A repeated flag keeps the last value given, with names compared case-insensitively.
            foreach (var kv in flags) host.Configuration.Flags[kv.Key] = kv.Value;

            if (words[0] == "list")
            {
                // list returns before input.Start, so the console is never read.
                foreach (string line in host.List()) Console.WriteLine(line);
                return 0;
            }

            input.Start();
            // Operation numbers are parsed as Run enumerates them, so a word that is not an
            // integer throws FormatException inside Run, after earlier operations have run and
            // without EndSequence.
            List<CalTestStatusEnum> outcomes = host.Run(words.Skip(1).Select(int.Parse));
            // NotRun and every other non-Passed outcome give exit code 1.
            return outcomes.All(o => o == CalTestStatusEnum.Passed) ? 0 : 1;
        }
    }
}
