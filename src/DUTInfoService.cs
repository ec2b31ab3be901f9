/*
 * Reads identity and option data from the instrument under test once, at construction, and serves
 * it through read-only accessors. The constructor gets the "DUT" device as a direct-IO connection
 * from the module's equipment service. When one is returned, it sends *IDN?, splits the
 * comma-separated reply, then queries the option list. The accessors only return these cached
 * strings. A field stays empty when its query is skipped or its part of the reply is missing.
 */
using System;
using System.Windows.Forms;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.CommonCoreServices;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration
{
    [System.ComponentModel.DesignerCategory("Code")]
    public class DUTInfoService : CalTestService, IDUTInfoService
    {
        private IDirectIO mDirectIO;
        private string mOptions = "";
        private string mModelNumber = "";
        private string mFwRevision = "";
        private string mSerialNumber = "";

        public DUTInfoService(CalTestModule loadedModule)
        {
            IEquipmentService es = (IEquipmentService)(loadedModule.GetService(typeof(IEquipmentService)));
            mDirectIO = (IDirectIO)es.GetDevice("DUT", typeof(IDirectIO));

            if (mDirectIO != null)
            {
                string read = "";

                mDirectIO.WriteDevice("*IDN?");
                mDirectIO.ReadDevice(ref read);
                // Fields are taken by position from the split reply: index 1 is the model, 2 the
                // serial and 3 the firmware, so "A,B,C,D" gives model "B", serial "C" and firmware
                // "D".
                string[] idnReply = read.Split(',');

                // =========== Get MODEL NUMBER ===========
                try
                {
                    // A reply with too few commas makes the index out of range, and the catch
                    // leaves the field empty instead of failing construction.
                    mModelNumber = idnReply[1].Trim();
                }
                catch
                {
                    mModelNumber = "";
                }

                // =========== Get FULL FIRMWARE REVISION (including sub-revision) with appended hotfixes ===========
                try
                {
                    mFwRevision = idnReply[3].Trim();
                }
                catch
                {
                    mFwRevision = ""; 
                }

                // =========== Get SERIAL NUMBER ===========
                try
                {
                    mSerialNumber = idnReply[2].Trim();
                }
                catch
                {
                    mSerialNumber = "";
                }

                read = "";
                mDirectIO.WriteDevice("DIAG:INFO:OPT?");
                mDirectIO.ReadDevice(ref read);
                // Uppercased here so that OptionPresent can compare without regard to case.
                mOptions = read.ToUpper();
            }
        }

        public virtual bool DevicePresent(string deviceName)
        {
            // True only when the constructor obtained a DUT connection; nothing is sent to the
            // instrument here.
            if (mDirectIO == null)
                return false;
            else
                return true;
        }

        public virtual bool OptionPresent(string optionString)
        {
            // Both sides are uppercased and the test is a substring search over the whole reply,
            // so "ab" matches a reply of "XAB,Y".
            if (mOptions.Contains(optionString.ToUpper()))
                return true;
            else
                return false;
        }

        public virtual string ModelNumber
        {
            get
            {
                return mModelNumber;
            }
        }

        public virtual string FWRevision
        {
            get
            {
                return mFwRevision;
            }
        }

        public virtual string SerialNumber
        {
            get
            {
                return mSerialNumber;
            }
        }
    }
}
