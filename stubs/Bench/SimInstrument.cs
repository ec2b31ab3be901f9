// Stand-in for a bench instrument's remote interface: the simulated bench's common SCPI engine (no real device is driven).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Simulation
{
    /// <summary>
    /// A simulated instrument behind an <see cref="IDirectIO"/>: parses SCPI commands, dispatches them to handlers,
    /// keeps every other setting it is sent so it can be queried back, and keeps an error queue.
    /// </summary>
    public abstract partial class SimInstrument : IDirectIO
    {
        private class Handler
        {
            public string[][] Tokens; // each token: short form, long form, optional flag
            public Action<string> Set;
            public Func<string, string> Query;
        }

        private readonly List<Handler> mHandlers = new List<Handler>();
        private readonly Queue<string> mOutput = new Queue<string>();
        public readonly Queue<string> ErrorQueue = new Queue<string>();
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public readonly List<string> CommandLog = new List<string>();

        public string Name { get; set; }
        public string Identity { get; set; }
        public bool Connected = true;
        public int TimeOut_ms { get; set; } = 10000;

        protected SimInstrument()
        {
            On("*IDN", null, a => Identity);
            On("*OPC", null, a => "1");
            On("*RST", a => ResetState(), null);
            On("*CLS", a => ErrorQueue.Clear(), null);
            On("SYSTem:ERRor[:NEXT]", null, a => ErrorQueue.Count > 0 ? ErrorQueue.Dequeue() : "+0,No error");
            On("SYSTem:ERRor:COUNt", null, a => ErrorQueue.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Registers a command (set) and/or query handler for a SCPI header pattern such as "[SOURce]:FREQuency[:CW]".</summary>
        public void On(string pattern, Action<string> set, Func<string, string> query)
        {
            string[][] tokens = pattern.Replace("[:", ":[").Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t =>
                {
                    bool opt = t.StartsWith("[");
                    string w = t.Trim('[', ']');
                    string shortForm = new string(w.TakeWhile(c => !char.IsLower(c)).ToArray());
                    return new[] { shortForm.ToUpperInvariant(), w.ToUpperInvariant(), opt ? "opt" : "" };
                }).ToArray();
            mHandlers.Add(new Handler { Tokens = tokens, Set = set, Query = query });
        }

        /// <summary>
        /// *RST here also empties the error queue, unlike an IEEE 488.2 instrument, where *RST
        /// leaves the error queue alone and only *CLS clears it.
        /// </summary>
        protected virtual void ResetState()
        {
            Settings.Clear();
            ErrorQueue.Clear();
        }

        public void AddError(int number, string text)
        {
            ErrorQueue.Enqueue(string.Format(CultureInfo.InvariantCulture, "{0},\"{1}\"", number, text));
        }

        private static bool Match(string[][] pattern, int p, string[] words, int w)
        {
            if (p == pattern.Length) return w == words.Length;
            string[] t = pattern[p];
            if (w < words.Length)
            {
                string word = words[w].TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                if (word.Length == 0) word = words[w];
                if (word.Length >= t[0].Length && t[1].StartsWith(word, StringComparison.Ordinal) && Match(pattern, p + 1, words, w + 1))
                    return true;
            }
            return t[2] == "opt" && Match(pattern, p + 1, words, w);
        }

        /// <summary>The numeric suffix of the first header word that carries one (SENS2 gives 2), or 1.</summary>
        protected static int Suffix(string header)
        {
            foreach (string word in header.Split(':'))
            {
                string digits = new string(word.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                if (digits.Length > 0 && digits.Length < word.Length && !word.StartsWith("*")) return int.Parse(digits, CultureInfo.InvariantCulture);
            }
            return 1;
        }

        protected string CurrentHeader { get; private set; }

        public virtual void WriteDevice(string command)
        {
            if (!Connected) throw new TimeoutException(Name + " does not answer");
            CommandLog.Add(command);
            foreach (string part in SplitMessages(command))
                Execute(part.Trim());
        }

        private static IEnumerable<string> SplitMessages(string command)
        {
            bool quoted = false; int start = 0;
            for (int i = 0; i < command.Length; i++)
            {
                if (command[i] == '\'' || command[i] == '"') quoted = !quoted;
                else if (command[i] == ';' && !quoted) { yield return command.Substring(start, i - start); start = i + 1; }
                else if (command[i] == '\n') { yield return command.Substring(start, i - start); start = i + 1; }
            }
            if (start < command.Length) yield return command.Substring(start);
        }

        private void Execute(string message)
        {
            if (message.Length == 0) return;
            int space = message.IndexOfAny(new[] { ' ', '\t' });
            string header = (space < 0 ? message : message.Substring(0, space)).Trim().TrimStart(':').ToUpperInvariant();
            string args = space < 0 ? "" : message.Substring(space + 1).Trim();
            bool query = header.EndsWith("?");
            string bare = header.TrimEnd('?');
            string[] words = bare.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            CurrentHeader = bare;
            foreach (Handler h in mHandlers)
            {
                if (!Match(h.Tokens, 0, words, 0)) continue;
                if (query && h.Query != null) { mOutput.Enqueue(h.Query(args)); return; }
                if (!query && h.Set != null) { h.Set(args); return; }
            }
            // A header that no handler takes is stored as a setting, and its query returns the
            // stored text or "0". A SCPI instrument instead queues an undefined-header error and
            // returns no answer.
            string key = string.Join(":", words);
            if (query)
                mOutput.Enqueue(Settings.TryGetValue(key, out string v) ? v : "0");
            else
                Settings[key] = args;
        }

        public virtual void ReadDevice(ref string response)
        {
            if (!Connected) throw new TimeoutException(Name + " does not answer");
            // With nothing queued, a read returns an empty string at once, where a real
            // instrument's read waits until the I/O timeout.
            response = mOutput.Count > 0 ? mOutput.Dequeue() : "";
        }

        public string Query(string command)
        {
            WriteDevice(command);
            string r = "";
            ReadDevice(ref r);
            return r;
        }

        // ---- argument helpers ----
        public static double Num(string arg)
        {
            string a = arg.Trim().ToUpperInvariant();
            if (a == "ON") return 1;
            if (a == "OFF") return 0;
            double mult = 1;
            string[] units = { "GHZ", "MHZ", "KHZ", "HZ", "DBM", "DB", "MS", "US", "NS", "S", "MV", "V", "PCT", "%" };
            double[] factors = { 1e9, 1e6, 1e3, 1, 1, 1, 1e-3, 1e-6, 1e-9, 1, 1e-3, 1, 1, 1 };
            for (int i = 0; i < units.Length; i++)
                if (a.EndsWith(units[i])) { mult = factors[i]; a = a.Substring(0, a.Length - units[i].Length).Trim(); break; }
            return double.Parse(a, NumberStyles.Float, CultureInfo.InvariantCulture) * mult;
        }

        public static bool Bool(string arg) => Num(arg) != 0;

        public static string Fmt(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Splits "'name',1,2" into the quoted name and the remaining values.</summary>
        public static string[] Args(string args)
        {
            var list = new List<string>();
            bool quoted = false; int start = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == '\'' || args[i] == '"') quoted = !quoted;
                else if (args[i] == ',' && !quoted) { list.Add(args.Substring(start, i - start).Trim().Trim('\'', '"')); start = i + 1; }
            }
            if (args.Length > 0) list.Add(args.Substring(start).Trim().Trim('\'', '"'));
            return list.ToArray();
        }
    }
}
