// Stand-in for the PADB (production database) client: its properties panel and results adapter.
using System;
using System.Windows.Forms;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Apa.Padb
{
    /// <summary>
    /// The "PADB Properties" panel: the keys a PADB record is filed under. The device keys are read from the DUT
    /// (*IDN? and its option query); the station keys come from the configuration flags of the same name.
    /// </summary>
    public class PadbPropertiesControl : UserControl
    {
        private readonly CalTestModule mModule;

        public PadbPropertiesControl(CalTestModule module)
        {
            mModule = module;
        }

        private string Flag(string name)
        {
            var config = (IConfigurationService)mModule.GetService(typeof(IConfigurationService));
            return config?.GetFlag(name) ?? "";
        }

        private string Dut(string query, int field)
        {
            var equipment = (IEquipmentService)mModule.GetService(typeof(IEquipmentService));
            var io = (IDirectIO)equipment?.GetDevice("DUT", typeof(IDirectIO));
            if (io == null) return "";
            string r = "";
            io.WriteDevice(query);
            io.ReadDevice(ref r);
            string[] f = r.Split(',');
            return field < 0 ? r : (field < f.Length ? f[field].Trim() : "");
        }

        public string DeviceFamily => Flag("DEVICE_FAMILY");
        public string Device => Dut("*IDN?", 1);
        public string DeviceSN => Dut("*IDN?", 2);
        public string DeviceFW => Dut("*IDN?", 3);
        public string Options => Dut("DIAG:INFO:OPT?", -1);
        public string TestPlan => Flag("TEST_PLAN");
        public string TestSuite => Flag("TEST_SUITE");
        public string TestStationType => Flag("TEST_STATION_TYPE");
        public string TestStationName => Flag("TEST_STATION_NAME");
        public string TestStep => Flag("TEST_STEP");
        public string TestRun => Flag("TEST_RUN");
        public string NotificationEmail => Flag("NOTIFICATION_EMAIL");

        public string GetPadbSite() => Flag("SITE");
    }
}

namespace Agilent.Apa.Padb.Services
{
    /// <summary>Files the published records in PADB.</summary>
    public class PadbResultsAdapter : TmrResultsAdapter
    {
        public PadbResultsAdapter(IStatusService statusService) : base(statusService) { }
        public override string AdapterName => "PADB";
    }
}
