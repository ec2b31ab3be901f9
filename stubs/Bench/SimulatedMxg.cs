// Stand-in for the MXG signal generator (the DUT): a simulated instrument with state and a plain deterministic model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The simulated MXG. It keeps frequency, amplitude, RF and modulation state, latches, calibration arrays
    /// (working, stored in flash, backed up), options and the error queue, and computes its readings from that state.
    /// </summary>
    public partial class SimulatedMxg : SimInstrument
    {
        public string ModelNumber;
        public string SerialNumber = "MY00001234";
        public string FirmwareRevision;
        public string Options;

        public double Frequency_Hz = 1e9;
        public double Amplitude_dBm = -135;
        public bool RFState;
        public bool ModulationState = true;
        public string PowerOnType = "PRESET";
        public int PresetCount;

        /// <summary>Latch values by name.</summary>
        public readonly Dictionary<string, double> Latches = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Calibration arrays in working memory (what the hardware model uses).</summary>
        public readonly Dictionary<string, List<double>> CalArrays = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Calibration arrays stored in flash by FlushCal.</summary>
        public readonly Dictionary<string, List<double>> StoredArrays = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The backup copy of the stored calibration files.</summary>
        public readonly Dictionary<string, List<double>> BackupArrays = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Names of the arrays written since the list was last cleared.</summary>
        public readonly List<string> WrittenArrays = new List<string>();
        public int RefreshCount;

        private static Dictionary<string, double[]> sDefaultArrays;
        /// <summary>The factory content of each calibration array the simulated DUT holds.</summary>
        protected static Dictionary<string, double[]> DefaultArrays => sDefaultArrays ?? (sDefaultArrays = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase));

        protected static bool DefineArray(string name, params double[] values)
        {
            DefaultArrays[name] = values;
            return true;
        }

        protected static bool DefineArray(string name, int size, double value)
        {
            return DefineArray(name, Enumerable.Repeat(value, size).ToArray());
        }

        private static Dictionary<string, double> sDefaultLatches;
        protected static Dictionary<string, double> DefaultLatches => sDefaultLatches ?? (sDefaultLatches = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase));

        protected static bool DefineLatch(string name, double value)
        {
            DefaultLatches[name] = value;
            return true;
        }

        private static List<Action<SimulatedMxg>> sExtensions;
        private static List<Action<SimulatedMxg>> Extensions => sExtensions ?? (sExtensions = new List<Action<SimulatedMxg>>());

        /// <summary>Adds a part of the model: run on each new simulated MXG, e.g. to register its SCPI handlers.</summary>
        protected static bool Extend(Action<SimulatedMxg> setup)
        {
            Extensions.Add(setup);
            return true;
        }

        private static List<Func<SimulatedMxg, double>> sPowerTerms;
        private static List<Func<SimulatedMxg, double>> PowerTerms => sPowerTerms ?? (sPowerTerms = new List<Func<SimulatedMxg, double>>());

        /// <summary>Adds a term (dB) to the output power model, computed from the instrument's state.</summary>
        protected static bool AddPowerTerm(Func<SimulatedMxg, double> term)
        {
            PowerTerms.Add(term);
            return true;
        }

        private static List<Func<SimulatedMxg, IEnumerable<KeyValuePair<double, double>>>> sToneSources;
        private static List<Func<SimulatedMxg, IEnumerable<KeyValuePair<double, double>>>> ToneSources =>
            sToneSources ?? (sToneSources = new List<Func<SimulatedMxg, IEnumerable<KeyValuePair<double, double>>>>());

        /// <summary>Adds a source of further tones at the RF output (spurs, sidebands), computed from the instrument's state.</summary>
        protected static bool AddTones(Func<SimulatedMxg, IEnumerable<KeyValuePair<double, double>>> tones)
        {
            ToneSources.Add(tones);
            return true;
        }

        private static readonly bool sCoreLatches =
            DefineLatch("RF: ANALOG_FPGA_REVISION", 20) &&
            DefineLatch("RF: PCI_FPGA_REVISION", 0x0312) &&
            DefineLatch("RF: REF_FPGA_REVISION", 7);

        public SimulatedMxg(string model, string firmware, string options)
        {
            Name = "DUT";
            ModelNumber = model;
            FirmwareRevision = firmware;
            Options = options;
            Identity = string.Format("Agilent Technologies,{0},{1},{2}", model, SerialNumber, firmware);
            foreach (var kv in DefaultArrays)
            {
                CalArrays[kv.Key] = kv.Value.ToList();
                StoredArrays[kv.Key] = kv.Value.ToList();
            }
            foreach (var kv in DefaultLatches) Latches[kv.Key] = kv.Value;

            On("DIAGnostic:INFOrmation:OPTions", null, a => Options);
            // Frequency and amplitude are taken as given, with no range check; the real MXG
            // answers a value outside its range with a data out of range error.
            On("[SOURce]:FREQuency[:CW]", a => { Frequency_Hz = Num(a); NewSetting(); }, a => Fmt(a.ToUpperInvariant().StartsWith("MAX") ? MaxFrequency_Hz : a.ToUpperInvariant().StartsWith("MIN") ? MinFrequency_Hz : Frequency_Hz));
            On("[SOURce]:POWer[:LEVel][:IMMediate][:AMPLitude]", a => { Amplitude_dBm = Num(a); NewSetting(); }, a => Fmt(Amplitude_dBm));
            On("OUTPut[:STATe]", a => RFState = Bool(a), a => RFState ? "1" : "0");
            On("OUTPut:MODulation[:STATe]", a => ModulationState = Bool(a), a => ModulationState ? "1" : "0");
            On("SYSTem:PRESet", a => Preset(), null);
            On("SYSTem:PON:TYPE", a => PowerOnType = a.ToUpperInvariant(), a => PowerOnType);
            On("SERVice:PRODuction:HPUP", a => PowerUp(), null);
            On("SERVice:PRODuction:PUP", a => PowerUp(), null);
            On("DIAGnostic:LATCh", a => { var v = Args(a); Latches[v[0]] = Num(v[1]); LatchWritten(v[0]); }, a => Fmt(ReadLatch(Args(a)[0])));
            On("DIAGnostic:CALibration:ARRay", a => { var v = Args(a); WriteArray(v[0], v.Skip(1).Select(Num)); },
                a => string.Join(",", GetArray(Args(a)[0]).Select(Fmt)));
            On("DIAGnostic:CALibration:ARRay:SIZE", a => { var v = Args(a); SetArraySize(v[0], (int)Num(v[1])); },
                a => GetArray(Args(a)[0]).Count.ToString(CultureInfo.InvariantCulture));
            On("DIAGnostic:CALibration:STORe", a => { foreach (var kv in CalArrays) StoredArrays[kv.Key] = kv.Value.ToList(); }, null);
            On("DIAGnostic:CALibration:REFResh", a => RefreshCount++, null);
            On("DIAGnostic:CALibration:BACKup", a => { BackupArrays.Clear(); foreach (var kv in StoredArrays) BackupArrays[kv.Key] = kv.Value.ToList(); }, null);
            foreach (Action<SimulatedMxg> extend in Extensions) extend(this);
        }

        public override void WriteDevice(string command)
        {
            if (DateTime.Now < mBootedAt) throw new TimeoutException("DUT does not answer while it boots");
            CheckConditions(command);
            base.WriteDevice(command);
        }

        public override void ReadDevice(ref string response)
        {
            if (DateTime.Now < mBootedAt) throw new TimeoutException("DUT does not answer while it boots");
            base.ReadDevice(ref response);
        }

        protected override void ResetState()
        {
            base.ResetState();
            NewSetting();
            Frequency_Hz = MaxFrequency_Hz;
            Amplitude_dBm = -135;
            RFState = false;
            ModulationState = true;
            RunResetActions();
        }

        public double MaxFrequency_Hz
        {
            get
            {
                foreach (string opt in IsUwave ? new[] { "540", "532", "520" } : new[] { "506", "503", "501" })
                    if (Options != null && Options.ToUpperInvariant().Split(',').Contains(opt))
                        return opt == "532" ? 31.8e9 : double.Parse(opt.Substring(1), CultureInfo.InvariantCulture) * 1e9;
                return IsUwave ? 20e9 : 3e9;
            }
        }

        private void Preset()
        {
            ResetState();
            PresetCount++;
        }

        /// <summary>How long the instrument does not answer while it boots after a power-up preset.</summary>
        public TimeSpan BootTime = TimeSpan.FromMilliseconds(250);
        private DateTime mBootedAt;

        /// <summary>A power-up preset: the instrument reboots, forgets its volatile settings and reloads its stored cal.</summary>
        private void PowerUp()
        {
            mBootedAt = DateTime.Now + BootTime;
            Preset();
            foreach (var kv in StoredArrays) CalArrays[kv.Key] = kv.Value.ToList();
        }

        public double ReadLatch(string name)
        {
            if (LatchReaders.TryGetValue(name, out Func<SimulatedMxg, double> read)) return read(this);
            if (Latches.TryGetValue(name, out double v)) return v;
            AddError(-224, "Illegal parameter value;latch " + name);
            return 0;
        }

        public List<double> GetArray(string name)
        {
            if (CalArrays.TryGetValue(name, out List<double> a)) return a;
            AddError(-224, "Illegal parameter value;cal array " + name);
            return new List<double>();
        }

        private void WriteArray(string name, IEnumerable<double> values)
        {
            if (!CalArrays.ContainsKey(name))
            {
                AddError(-224, "Illegal parameter value;cal array " + name);
                return;
            }
            CalArrays[name] = values.ToList();
            if (!WrittenArrays.Contains(name)) WrittenArrays.Add(name);
        }

        private void SetArraySize(string name, int size)
        {
            List<double> a = CalArrays.TryGetValue(name, out List<double> old) ? old : new List<double>();
            while (a.Count > size) a.RemoveAt(a.Count - 1);
            while (a.Count < size) a.Add(0);
            CalArrays[name] = a;
        }

        /// <summary>The tones at the RF output (frequency in Hz, power in dBm): the carrier, while the RF is on.</summary>
        public virtual List<KeyValuePair<double, double>> Spectrum()
        {
            var tones = new List<KeyValuePair<double, double>>();
            if (!RFState) return tones;
            tones.Add(new KeyValuePair<double, double>(OutputFrequency_Hz(Frequency_Hz), OutputPower_dBm()));
            foreach (var source in ToneSources) tones.AddRange(source(this));
            return tones;
        }

        /// <summary>The power that leaves the RF output at the set frequency, in dBm (-200 when the RF is off).</summary>
        public virtual double OutputPower_dBm()
        {
            if (!RFState) return -200;
            return Amplitude_dBm + PowerTerms.Sum(term => term(this));
        }
    }
}
