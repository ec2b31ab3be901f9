/*
 * Builds the fixture each test uses: a fresh simulated bench for a given model, firmware and
 * option string, and a host wired to it. The host's log goes to a StringWriter, and its operator
 * prompts are answered from a queue. Shortcuts run one operation and reach the DUT or a named
 * power meter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
using MxgCalibration.Example;

namespace MxgCalibration.Tests
{
    /// <summary>The example's host on a fresh simulated bench, with the log captured and operator answers scripted.</summary>
    public class Station
    {
        public readonly SimulatedBench Bench;
        public readonly Host Host;
        public readonly StringWriter Log = new StringWriter();
        public readonly Queue<string> Answers = new Queue<string>();

        public Station(string model = "N5182B", string firmware = "B.01.10", string options = "503,UNT,1EA,656", bool automation = true)
        {
            Bench = new SimulatedBench(model, firmware, options);
            // Each prompt takes the next queued answer, or null once the queue is empty.
            Host = new Host(Bench, () => Answers.Count > 0 ? Answers.Dequeue() : null, Log);
            if (automation) Host.Configuration.Flags["FullAutomation"] = "ON";
        }

        /// <summary>
        /// Single() expects the host to return exactly one status for the one operation asked for.
        /// </summary>
        public CalTestStatusEnum Run(int op) => Host.Run(new[] { op }).Single();

        public SimulatedMxg Dut => Bench.Dut;
        public SimulatedPowerMeter Meter(string name) => (SimulatedPowerMeter)Bench.Devices[name];
    }
}
