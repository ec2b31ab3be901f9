/*
 * Wires the MXG calibration module to a console operator and a simulated bench, then lists or runs
 * its operations. Host's constructor registers the configuration, equipment, sequence and status
 * services on the module before anything is listed or run. ConsoleSequenceService and
 * StatusService write to the same writer as the host, and each keeps a list of what it showed. Run
 * brackets all requested operations between StartSequence and EndSequence, and exposes the
 * operation in progress through Running so another thread can reach it while it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.Simulation;

namespace MxgCalibration.Example
{
    /// <summary>The station's configuration: the flags and the working directory the host was given.</summary>
    public class ConfigurationService : System.ComponentModel.Component, IConfigurationService
    {
        /// <summary>
        /// Flag names match regardless of case, so a flag given as fullautomation=ON is found by
        /// GetFlag("FullAutomation"); an absent flag gives null.
        /// </summary>
        public readonly Dictionary<string, string> Flags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set from the process's current folder when the object is built; Program overwrites it
        /// only when --workdir is given.
        /// </summary>
        public string WorkingDirectory { get; set; } = Directory.GetCurrentDirectory();

        public string GetFlag(string flagName) => Flags.TryGetValue(flagName, out string v) ? v : null;
    }

    /// <summary>Operator prompts on the console: the message, the buttons, and the number typed (end of input chooses the last button).</summary>
    public class ConsoleSequenceService : System.ComponentModel.Component, ISequenceService
    {
        /// <summary>
        /// Returns the next operator line, or null once input has ended.
        /// </summary>
        public readonly Func<string> Input;
        public readonly TextWriter Output;
        public readonly List<string> Prompts = new List<string>();

        public ConsoleSequenceService(Func<string> input, TextWriter output)
        {
            Input = input;
            Output = output;
        }

        public int PopupDialogBox(string message, string button1, string button2, string button3, string button4, string button5)
        {
            // Empty or null labels are dropped and the remaining buttons are renumbered from 1, so
            // the returned number counts shown buttons, not parameter positions: labels "OK", "",
            // "Abort" show 1) OK and 2) Abort, and choosing Abort returns 2.
            string[] buttons = new[] { button1, button2, button3, button4, button5 }.Where(b => !string.IsNullOrEmpty(b)).ToArray();
            Prompts.Add(message);
            Output.WriteLine("OPERATOR PROMPT: " + message);
            for (int i = 0; i < buttons.Length; i++) Output.WriteLine("  {0}) {1}", i + 1, buttons[i]);
            while (true)
            {
                Output.Write("Choice: ");
                string line = Input();
                // End of input picks the last shown button; with no buttons at all this returns 0.
                if (line == null) return buttons.Length;
                // Anything else, including an empty line or a number out of range, asks again.
                if (int.TryParse(line.Trim(), out int n) && n >= 1 && n <= buttons.Length) return n;
            }
        }
    }

    /// <summary>The station's status display: every published result record as a line.</summary>
    public class StatusService : System.ComponentModel.Component, IStatusService
    {
        public readonly TextWriter Output;
        public readonly List<string> Lines = new List<string>();

        public StatusService(TextWriter output)
        {
            Output = output;
        }

        public void WriteStatus(string text)
        {
            Lines.Add(text);
            Output.WriteLine("RESULT " + text);
        }
    }

    /// <summary>
    /// Does the CalTest host's part: makes the module, hands it the flags, the equipment (the simulated bench) and the
    /// sequence and status services, lists its operations, and runs operations in one sequence.
    /// </summary>
    public class Host
    {
        public readonly MxgCalibrationModule Module = new MxgCalibrationModule();
        public readonly SimulatedBench Bench;
        public readonly ConfigurationService Configuration = new ConfigurationService();
        public readonly ConsoleSequenceService Sequence;
        public readonly StatusService Status;
        public readonly TextWriter Output;
        /// <summary>
        /// Non-null only while Module.RunAlgorithm executes an operation.
        /// </summary>
        public TmrMeasurementModule Running { get; private set; }

        public Host(SimulatedBench bench, Func<string> input, TextWriter output)
        {
            Bench = bench;
            Output = output;
            Sequence = new ConsoleSequenceService(input, output);
            Status = new StatusService(output);
            // Module logging goes to the same writer as prompts and results, so the console shows
            // them interleaved in order.
            LoggingUtils.Writer = output;
            Module.AddService(typeof(IConfigurationService), Configuration);
            Module.AddService(typeof(IEquipmentService), bench);
            Module.AddService(typeof(ISequenceService), Sequence);
            Module.AddService(typeof(IStatusService), Status);
        }

        /// <summary>The operations the module offers, in its order: number, group name, name.</summary>
        public List<string> List()
        {
            // Each line right-aligns the operation number in four columns and pads the group name
            // to 26 characters.
            return Module.GetOperationsIDs()
                .Select(op => string.Format(CultureInfo.InvariantCulture, "{0,4}  {1,-26}  {2}", op, Module.GetOperationGroupName(op), Module.GetOperationName(op)))
                .ToList();
        }

        /// <summary>Runs the operations in one sequence and returns each one's outcome.</summary>
        public List<CalTestStatusEnum> Run(IEnumerable<int> operations)
        {
            var outcomes = new List<CalTestStatusEnum>();
            // The sequence is started and ended once around all operations, even when none of them
            // is offered.
            Module.StartSequence();
            foreach (int op in operations)
            {
                Output.WriteLine("==== Operation {0}", op);
                object algorithm = null;
                // An operation number the module does not know may either throw
                // KeyNotFoundException or give null; both cases print a notice, record NotRun and
                // continue with the next operation.
                try
                {
                    algorithm = Module.GetCalTestAlgorithm(op);
                }
                catch (KeyNotFoundException)
                {
                }
                if (algorithm == null)
                {
                    Output.WriteLine("Operation {0} is not offered for this DUT", op);
                    outcomes.Add(CalTestStatusEnum.NotRun);
                    continue;
                }
                // The algorithm is cast to TmrMeasurementModule and kept in Running so an abort
                // request can reach it.
                Running = (TmrMeasurementModule)algorithm;
                // Clearing the DUT's written-array list first makes the CAL ARRAY lines below show
                // only arrays this operation wrote.
                Bench.Dut.WrittenArrays.Clear();
                CalTestStatusEnum outcome = Module.RunAlgorithm(Running);
                // Cleared before the outcome is printed, so an abort request arriving between
                // operations finds nothing to abort.
                Running = null;
                Output.WriteLine("OUTCOME {0} {1}: {2}", op, Module.GetOperationName(op), outcome);
                foreach (string name in Bench.Dut.WrittenArrays)
                    Output.WriteLine("CAL ARRAY {0} = {1}", name,
                        string.Join(", ", Bench.Dut.CalArrays[name].Select(v => v.ToString("G6", CultureInfo.InvariantCulture))));
                outcomes.Add(outcome);
            }
            Module.EndSequence();
            // One outcome per requested operation, in request order, NotRun included.
            return outcomes;
        }
    }
}
