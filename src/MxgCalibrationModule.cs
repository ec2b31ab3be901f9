/*
 * Configures a calibration test module: it chooses which calibration operations run on the
 * connected instrument, orders and groups them, and writes header and footer text for each
 * operation's log. The Panels getter reads the PADB configuration flag and adds or removes the
 * PADB properties panel. ResultsAdapters and ResultsService then check that panel on every read
 * and attach or detach the PADB results adapter to match. StartSequence opens a sequence-level
 * record and, when the panel is present, publishes the PADB key and site items. WriteLogfileHeader
 * stamps mStartTime, which WriteLogfileFooter reads, so the header must be written before the
 * footer.
 */
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System;
using System.Reflection;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.CalTest.Common.Services;
using System.Xml.Serialization;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.WrapperServices;
using Agilent.Apa.Padb;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel.Services.Utility;
using Agilent.Apa.Padb.Services;



namespace Agilent.CalTest.Modules.MxgCalibration
{
    /// <summary>
    /// Summary description for MXG_CalibrationModule.
    /// </summary>
    [DesignerCategory("Code")]
    public class MxgCalibrationModule : TmrCalTestModule
    {
        /// <summary>
        /// Created lazily in ResultsAdapters and kept for the module's lifetime, so the same
        /// adapter instances are added to and removed from the lists.
        /// </summary>
        private RecordResultsAdapter mRecordResultsAdapter;
        private PadbResultsAdapter mPadbResultsAdapter;
        /// <summary>
        /// Adapter list returned to the base class; its PADB entry is brought into line with the
        /// PADB panel on every read.
        /// </summary>
        private List<TmrResultsAdapter> mResultsAdapters;
        private IResultsService mResultsService;

        /// <summary>
        /// Measurement object that owns the sequence-level results opened in StartSequence and
        /// published again in EndSequence.
        /// </summary>
        private MeasurementModule mSequenceMeasurement = new MeasurementModule();
        /// <summary>
        /// Assigned the first time Panels is read; StartSequence reads Panels before it uses this
        /// control, so the control exists by then.
        /// </summary>
        protected PadbPropertiesControl mPadbProperties;
        private Dictionary<string, List<string>> mExpectedFlagsAndValues;
        /// <summary>
        /// Set by WriteLogfileHeader and read by WriteLogfileFooter to compute the elapsed time of
        /// one operation.
        /// </summary>
        private DateTime mStartTime;
        private Agilent.CalTest.Common.Services.SubModuleService mSubModuleService;
        /// <summary>
        /// Built once on first access; afterwards only the "PADB Properties" entry changes.
        /// </summary>
        private Dictionary<string, Control> mPanels = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public MxgCalibrationModule()
        {
        }

        /// <summary>
        /// The data store adapters are actually of type TMRDataStoreAdapter but since we are 
        /// referencing the CalTestModule and this is this there is no recognition of the type 
        /// </summary>
        protected override List<TmrResultsAdapter> ResultsAdapters
        {
            get
            {
                // The record adapter is always present; the PADB adapter is present only while the
                // PADB panel is shown, so turning the PADB flag off and reading this again removes
                // it.
                if (mResultsAdapters == null)
                    mResultsAdapters = new List<TmrResultsAdapter>();
                if (mRecordResultsAdapter == null)
                    mRecordResultsAdapter = new RecordResultsAdapter((IStatusService)GetService(typeof(IStatusService)));
                if (mPadbResultsAdapter == null)
                    mPadbResultsAdapter = new PadbResultsAdapter((IStatusService)GetService(typeof(IStatusService)));
            
                if (!this.mResultsAdapters.Contains(this.mRecordResultsAdapter))
                    this.mResultsAdapters.Add(this.mRecordResultsAdapter);

                // Contains checks on both branches keep the adapter from being added twice or
                // removed when it is absent.
                if (!this.mResultsAdapters.Contains(this.mPadbResultsAdapter) && Panels.ContainsKey("PADB Properties"))
                    this.mResultsAdapters.Add(this.mPadbResultsAdapter);
                else if (this.mResultsAdapters.Contains(this.mPadbResultsAdapter) && !Panels.ContainsKey("PADB Properties"))
                    this.mResultsAdapters.Remove(this.mPadbResultsAdapter);

                return this.mResultsAdapters;
            }
        }

        protected override IResultsService ResultsService
        {
            get
            {
                // On first use a ResultsManager is built from the current adapters and registered
                // as a child component. The same object is returned on every later call.
                if (mResultsService == null)
                {
                    mResultsService = new ResultsManager();
                    foreach (TmrResultsAdapter adapter in ResultsAdapters)
                        if (((ResultsManager)mResultsService).Adapters.IndexOf(adapter) < 0)
                            ((ResultsManager)mResultsService).Adapters.Add(adapter);
                    this.Add((IComponent)mResultsService);
                }
                else
                {
                    // The adapter list is not rebuilt on later reads, so only the PADB adapter is
                    // synchronised here. This works because ResultsAdapters has already created
                    // mPadbResultsAdapter during the first read.
                    if (((ResultsManager)mResultsService).Adapters.IndexOf(mPadbResultsAdapter) < 0 && Panels.ContainsKey("PADB Properties"))
                        ((ResultsManager)mResultsService).Adapters.Add(mPadbResultsAdapter);
                    else if (((ResultsManager)mResultsService).Adapters.IndexOf(mPadbResultsAdapter) >= 0 && !Panels.ContainsKey("PADB Properties"))
                        ((ResultsManager)mResultsService).Adapters.Remove(mPadbResultsAdapter);
                }

                return mResultsService;
            }
        }


        /// <summary>
        /// Lists the panel to be displayed in the CalTest module 
        /// </summary>
        public override Dictionary<string, Control> Panels
        {
            get
            {
                // The measurement panel and the PADB control are created once. The PADB control is
                // kept even while its panel entry is removed, so settings entered in it survive
                // the flag being toggled.
                if (mPanels == null)
                {
                    mPanels = new Dictionary<string, Control>();
                    
                    //Add the specific user added panel here
                    MeasurementPropertiesControl mMeasureProp = new MeasurementPropertiesControl();
                    mPanels.Add("Meas Properties", mMeasureProp);
                    mMeasureProp.ParentModule = this;

                    mPadbProperties = new PadbPropertiesControl(this);
                }

                // The check runs on every read, so a change to the PADB flag takes effect the next
                // time Panels, ResultsAdapters or ResultsService is read. Only the exact text "On"
                // shows the panel; any other value hides it.
                if (ConfigurationService.GetFlag("PADB") == "On")
                {
                    if (!mPanels.ContainsKey("PADB Properties"))
                        mPanels.Add("PADB Properties", mPadbProperties);
                }
                else
                {
                    if (mPanels.ContainsKey("PADB Properties"))
                        mPanels.Remove("PADB Properties");
                }

                return mPanels;
            }
        }

        /// <summary>
        /// Method to fill up the expected flags and values
        /// </summary>
        public override Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get
            {
                // Built once; each flag name maps to the values it may take, and the "On" value
                // here is the one the Panels getter tests for.
                if (mExpectedFlagsAndValues == null)
                {
                    mExpectedFlagsAndValues = new Dictionary<string, List<string>>();

                    mExpectedFlagsAndValues.Add("PADB"              , new List<string>(new String[] { "Off", "On" }));

                    //1. LF PAD Channel A and B
                    mExpectedFlagsAndValues.Add(@"LF_PAD Channel", new List<string>(new String[] { "A", "B" }));

                    //2. LF Channel A and B
                    mExpectedFlagsAndValues.Add(@"LF Channel", new List<string>(new String[] { "A", "B" }));

                    //5. MM Channel A and B
                    mExpectedFlagsAndValues.Add(@"MM Channel", new List<string>(new String[] { "A", "B" }));

                    //6. HF Channel A and B
                    mExpectedFlagsAndValues.Add(@"HF Channel", new List<string>(new String[] { "A", "B" }));

                    //3. IsHighBand True and False
                    mExpectedFlagsAndValues.Add("IsHighband", new List<string>(new String[] { "true", "false" }));

                    //4. Use House Std for SA True and False
                    mExpectedFlagsAndValues.Add("Use House Std for SA", new List<string>(new String[] { "true", "false" }));
                }
                return mExpectedFlagsAndValues;
            }
        }

        /// <summary>
        /// Retrieves a calibration algorithm object by its operation ID
        /// </summary>
        /// <param name="operationID">Operation ID of requested calibration algorithm</param>
        /// <returns>Algorithm object</returns>
        public override object GetCalTestAlgorithm(int operationID)
        {

            // Becomes true only when a new algorithm instance is created, so the serial file is
            // applied once per instance and never to a cached one.
            bool performReset = false;


            // The base lookup is called only when the cache has no live instance. A cached
            // instance whose state is Disposed is replaced with a fresh one.
            if (!mAlgorithms.ContainsKey(operationID))
            {
                try
                {
                    mAlgorithms.Add(operationID, (TmrMeasurementModule)base.GetCalTestAlgorithm(operationID));
                    performReset = true;
                }
                catch
                { }
            }
            else if (mAlgorithms[operationID].State == TmComponentState.Disposed)
            {
                mAlgorithms[operationID] = (TmrMeasurementModule)base.GetCalTestAlgorithm(operationID);
                performReset = true;
            }

            // For example, operation 120 uses the file WorkingDirectory/Op120Serial.csv.
            string arg = ConfigurationService.WorkingDirectory + Path.DirectorySeparatorChar + "Op" + operationID.ToString() + "Serial.csv";
            if (File.Exists(arg) && performReset)
            {
                StreamReader file = new StreamReader(arg);
                try
                {
                    // Each line reads "PropertyName,Value" and sets that public property on the
                    // algorithm; fields after the second are ignored. Enum values are parsed
                    // case-insensitively, other value types receive the text converted to double,
                    // and reference types receive the raw text.
                    do
                    {
                        string line = file.ReadLine();
                        string[] splitArray = line.Split(',');

                        PropertyInfo prop = mAlgorithms[operationID].GetType().GetProperty(splitArray[0]);

                        if (prop.CanWrite)
                        {
                            if (prop.PropertyType.IsEnum) //the attribute is an enum
                                prop.SetValue(mAlgorithms[operationID], Enum.Parse(prop.PropertyType, splitArray[1], true), null);
                            else if (prop.PropertyType.IsValueType) // if the attribute is a value type, convert it
                                prop.SetValue(mAlgorithms[operationID], Convert.ToDouble(splitArray[1]), null);
                            else //otherwise set it as a string
                                prop.SetValue(mAlgorithms[operationID], splitArray[1], null);
                        }
                    } while (!file.EndOfStream);
                    // The file is closed on both the normal and the exception path. Any exception
                    // stops the loading, and properties set from earlier lines keep their values.
                    file.Close();
                }
                catch
                {
                    file.Close();
                }
            }
            return this.mAlgorithms[operationID];
        }

        /// <summary>
        /// Retrieves algorithm group name
        /// </summary>
        /// <param name="operationID">Group ID of requested algorithm object</param>
        /// <returns>Group name</returns>
        public override string GetOperationGroupName(int operationID)
        {
            // The listed model prefixes move operations 100–199 and 400–499 into the shared "RF/uW
            // Alignments" group.
            bool hasSLibDevice = false;

            //Matches the requirement when N51* SG does not have a library member.
            IDUTInfoService mDutInfo = (IDUTInfoService)GetService(typeof(IDUTInfoService));
            if (mDutInfo.ModelNumber.Contains("N5183") || mDutInfo.ModelNumber.Contains("N5173"))
                hasSLibDevice = true;

            // IDs are grouped by hundreds. For example, 150 goes to "MOAB Alignments", or to the
            // shared group for the listed models; 250 goes to "Carronade Alignments"; 600 falls
            // through to the default group.
            if (operationID >= 100 && operationID < 200)
                if (!hasSLibDevice)
                    return "MOAB Alignments";
                else
                    return "RF/uW Alignments";
            else if (operationID >= 200 && operationID < 300)
                return "Carronade Alignments";
            else if (operationID >= 300 && operationID < 400)
                return "Miscellaneous Alignments";
            else if (operationID >= 400 && operationID < 500)
                if (!hasSLibDevice)
                    return "Microwave Alignments";
                else
                    return "RF/uW Alignments";
            else if (operationID >= 900 && operationID < 1000)
                return "Diagnostic Routines";
            else
                return "MXG Alignments";
        }

        /// <summary>
        /// Retrieves list of all algorithm ID names
        /// </summary>
        /// <returns>List of IDs</returns>
        public override List<int> GetOperationsIDs()
        {
            // Operations named in opOrder come first, in that order. Every other ID keeps the base
            // order after them. For example, base IDs [147, 100, 999] become [100, 147, 999].
            List<int> ops = base.GetOperationsIDs();

            //This is the order of operations 
            int[] opOrder = new int[] { 100, 400, 101, 102, 103, 110, 111, 112, 113, 114, 115, 116, 117, 402, 120, 420, 121,
                421, 125, 425, 122, 422, 123, 423, 126, 124, 424, 130, 134, 132, 133, 200, 201, 202, 203, 204, 205, 207, 
                211, 212, 213, 215, 147};
            List<int> newOrder = new List<int>();

            foreach (int op in opOrder)
            {
                // IDs in opOrder that the base list lacks are skipped, so the result holds only
                // IDs the base returned. Remove drops one occurrence, so a duplicate base ID would
                // appear again in the tail.
                if (ops.Contains(op))
                {
                    newOrder.Add(op);
                    ops.Remove(op);
                }
            }

            foreach (int op in ops)
                newOrder.Add(op);
            
            return newOrder;
        }
        /// <summary>
        /// Loads test module information on algorithms.
        /// This method is called recursively to find all algorithms within the module.
        /// </summary>
        /// <remarks>
        /// Algorithms are identified by the presence of 
        /// the CalTestAlgorithmAttribute.<br/>
        /// 
        /// You may override this method to customize the algorithm filter.  
        /// For example, to return only algorithms that are supported by
        /// the current DUT.</remarks>
        /// <param name="info">CalTestAlgorithmAttribute (parameterized during initialization)</param>
        /// <param name="t">Algorithm type</param>
        /// <returns>Filter state : TRUE algorithm is included. False if not</returns>
        protected override bool FilterOperations(CalTestAlgorithmAttribute info, Type t)
        {
            // The model flags come from substring matches on the model number, so a model can set
            // more than one flag; for example, a model that sets is5183D also sets isN517.
            bool is5182B = false;
            bool is5183D = false;
            bool isN517 = false;
            bool isMm = false;
            IDUTInfoService mDutInfo = (IDUTInfoService)GetService(typeof(IDUTInfoService));

            if (mDutInfo.ModelNumber.Contains("N5182") || mDutInfo.ModelNumber.Contains("N5172"))
                is5182B = true;

            if (mDutInfo.ModelNumber.Contains("N5183") || mDutInfo.ModelNumber.Contains("N5173"))
                is5183D = true;

            if (mDutInfo.ModelNumber.Contains("N517"))
                isN517 = true;

            // isMm is set when the second and third dot-separated parts of the firmware revision
            // are at least 1 and 10. For example, "B.01.10" and "B.02.00" set it, but "B.01.05"
            // does not. A revision that fails to parse leaves it false.
            String[] versionArray = new String[4];
            try
            {
                versionArray = mDutInfo.FWRevision.Split('.');
                if (Convert.ToInt32(versionArray[1]) > 1 ||
                    (Convert.ToInt32(versionArray[1]) == 1 && Convert.ToInt32(versionArray[2]) >= 10))
                    isMm = true;
            }
            catch
            {
                versionArray = new String[] { "B", "00", "00", "000" };
            }

            // The branches are tested in order, and the first match returns true without calling
            // the base filter. So 211 on a model that sets is5182B, with isMm false, is caught by
            // the second branch. Any operation that matches no branch is decided by the base
            // FilterOperations.
            if (info.OperationNumber >= 200 && info.OperationNumber < 300 && !is5182B)//CAR calibrations should be run on 5182 
                return true;
            else if ((info.OperationNumber == 211 ||
               info.OperationNumber == 212 ||
               info.OperationNumber == 213 ||
               info.OperationNumber == 215) && !isMm)  //MM alignments should be run on version 1.10.000 or higher 
                return true;

            else if ((info.OperationNumber == 204 ||
                info.OperationNumber == 205 ||
                info.OperationNumber == 207) && isMm)                        //B4/A8 alignment doesn't work for mm 
                return true;
            else if (info.OperationNumber >= 400 && info.OperationNumber < 500 && !is5183D) //MW calibrations should be run on 5183 
                return true;
            else if ((info.OperationNumber == 120 ||                                         //5182 operations
                info.OperationNumber == 121 ||
                info.OperationNumber == 122 ||
                info.OperationNumber == 123 ||
                info.OperationNumber == 124) && is5183D)
                return true;
            else if ((info.OperationNumber == 110 ||
                info.OperationNumber == 111 ||
                info.OperationNumber == 112 ||
                info.OperationNumber == 114 ||
                info.OperationNumber == 116) && isN517)
                return true;
            else if (info.OperationNumber == 131)//Not implemented
                return true;
            else
                return base.FilterOperations(info, t);
        }

        /// <summary>
        /// Wraps the equipment service on first use. The same instance is returned afterwards and
        /// is disposed in Dispose.
        /// </summary>
        protected override Agilent.CalTest.Common.Services.SubModuleService SubModuleService
        {
            get
            {
                if (mSubModuleService == null)
                    mSubModuleService = new Agilent.CalTest.Modules.MxgCalibration.WrapperServices.SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)));
                return mSubModuleService;
            }
        }

        /// <summary>
        /// Gets an instance of a module-specific service
        /// </summary>
        /// <param name="serviceType">Type of requested service</param>
        /// <returns>Instance of requested service, otherwise empty.</returns>
        public override object GetService(Type serviceType)
        {
            // For IDUTInfoService, the first child component of a matching type is reused. Only
            // when none exists is a DUTInfoService created and added as a child, so later calls
            // find that one instance.
            IComponent service = null;

            if (serviceType == typeof(IDUTInfoService))
            {
                if (base.ComponentList.Count > 0)
                {
                    foreach (IComponent comp in base.ComponentList)
                    {
                        if (serviceType.IsAssignableFrom(comp.GetType()))
                        {
                            service = comp;
                            break;
                        }
                    }
                }

                if (service == null)
                {
                    service = new DUTInfoService(this);
                    this.Add(service);
                }
            }
            else
            {
                // Every other service type is delegated to the base and cast to IComponent.
                service = (IComponent)base.GetService(serviceType);
            }

            return service;
        }

        /// <summary>
        /// Dispose of this object's resources.
        /// </summary>
        public override void Dispose()
        {

            // The base is disposed first, then the sub-module service, and only if
            // SubModuleService was ever read.
            base.Dispose();
            if (mSubModuleService != null)
                mSubModuleService.Dispose();
        }

        /// <summary>
        /// Executed once at the start of the sequence
        /// </summary>
        public override void StartSequence()
        {
            // Services are registered and the field path is reset to the root before the sequence
            // record is opened, so the record is created at the root level.
            this.AddTmrServicesToContainer();
            this.RunInfoService.CurrentFieldPath = RunInfoService.RootFieldPath;
            ResultsService.Open(mSequenceMeasurement, "Sequence", "Sequence", null);

            // Reading Panels here re-checks the PADB flag, and the following ResultsService reads
            // attach the PADB adapter when the panel is present. Each item is opened, filled, then
            // published before the next is opened.
            if (Panels.ContainsKey("PADB Properties"))
            {
                ResultsService.Open(mSequenceMeasurement, "PADB Keys", "SequenceItem", null);
                ResultsService.AddValue(mSequenceMeasurement, "DEVICE_FAMILY", mPadbProperties.DeviceFamily);
                ResultsService.AddValue(mSequenceMeasurement, "DEVICE", mPadbProperties.Device);
                ResultsService.AddValue(mSequenceMeasurement, "DEVICE_SERIAL_NUMBER", mPadbProperties.DeviceSN);
                ResultsService.AddValue(mSequenceMeasurement, "DC_Firmware Revision", mPadbProperties.DeviceFW);
                ResultsService.AddValue(mSequenceMeasurement, "DC_Options", mPadbProperties.Options);
                ResultsService.AddValue(mSequenceMeasurement, "TEST_PLAN", mPadbProperties.TestPlan);
                ResultsService.AddValue(mSequenceMeasurement, "TEST_SUITE", mPadbProperties.TestSuite);
                ResultsService.AddValue(mSequenceMeasurement, "TEST_STATION_TYPE", mPadbProperties.TestStationType);
                ResultsService.AddValue(mSequenceMeasurement, "TEST_STATION_NAME", mPadbProperties.TestStationName);
                ResultsService.AddValue(mSequenceMeasurement, "TEST_STEP", mPadbProperties.TestStep);
                ResultsService.AddValue(mSequenceMeasurement, "TEST_RUN", mPadbProperties.TestRun);
                ResultsService.AddValue(mSequenceMeasurement, "NOTIFICATION_EMAIL", mPadbProperties.NotificationEmail);
                ResultsService.Publish(mSequenceMeasurement);
                
                ResultsService.Open(mSequenceMeasurement, "PADB Site", "SequenceItem", null);   
                ResultsService.AddValue(mSequenceMeasurement, "SITE", mPadbProperties.GetPadbSite());
                ResultsService.Publish(mSequenceMeasurement);

            }
        }
         

        /// <summary>
        /// Executed once at the end of the sequence
        /// </summary>
        public override void EndSequence()
        {
            // Publishes the sequence-level measurement opened in StartSequence once more at the
            // end of the run.
            ResultsService.Publish(mSequenceMeasurement);
        }

        /// <summary>
        /// Writes CSV logfile header information. 
        /// This method is called recursively by the caltest base module.
        /// </summary>
        /// <param name="measurement">Currently running task</param>
        public override void WriteLogfileHeader(TmrMeasurementModule measurement)
        {
            string opName = measurement.OperationName;
            string logEntry = "";
            string sectionHeader = "";
            const string anaFpgaAddr = "RF: ANALOG_FPGA_REVISION";
            const string pciFpgaAddr = "RF: PCI_FPGA_REVISION";
            const string refFpgaAddr = "RF: REF_FPGA_REVISION";
            // Options text is written in chunks of this many characters; continuation lines are
            // indented 20 spaces to line up under the 20-character labels.
            const int MAX_OPTIONS_WIDTH = 56;

            int longOptStrLen = 0;              // string length of instrument options.
            int numLinesToPrint = 0;            // how many long lines are needed to print options.
            int perLineOptLen = MAX_OPTIONS_WIDTH;      // size of options to be printed per line.

            MxgAdjustmentBase CalMeasurement = (MxgAdjustmentBase)measurement;

            // Stored for WriteLogfileFooter, which subtracts it from the stop time.
            mStartTime = DateTime.Now;

            // sectionHeader is still empty here, so this writes a blank line.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            logEntry = string.Format("\n\n{0,-20}{1} {2}", "Start Timestamp: ", mStartTime.ToLongTimeString(), mStartTime.ToShortDateString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logEntry);

            // Reads the first AssemblyDescriptionAttribute of the measurement's assembly.
            AssemblyDescriptionAttribute moduleDescriptionAttribute = (AssemblyDescriptionAttribute)measurement.GetType().Assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
            sectionHeader = string.Format("{0,-20}{1}", "Module Description: ", moduleDescriptionAttribute.Description);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            sectionHeader = string.Format("{0,-20}{1}", "Module Name: ", measurement.GetType().Assembly.GetName().Name);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            sectionHeader = string.Format("{0,-20}{1}", "Module Version: ", measurement.GetType().Assembly.GetName().Version.ToString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");

            sectionHeader = string.Format("{0,-20}{1}\n", "Test Name: ", measurement.OperationName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            // The identification query is written and then its reply is read from the same device.
            CalMeasurement.Dut.WriteDevice("*IDN?");
            string idenstring = CalMeasurement.Dut.ReadDevice();
            sectionHeader = string.Format("{0,-20}{1}", "Instrument ID: ", idenstring);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            sectionHeader = string.Format("{0,-20}{1}", "Instrument Model: ", CalMeasurement.Dut.ModelNumber);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);
            
            idenstring = CalMeasurement.Dut.GetOptionString();

            sectionHeader = string.Format("{0,-20}", "Instrument Options: ");
            longOptStrLen = idenstring.Length;
            // The first line holds at most 56 characters, so a short option string is written
            // whole.
            logEntry = idenstring.Substring(0, Math.Min(MAX_OPTIONS_WIDTH, longOptStrLen));
            sectionHeader += string.Format("{0}", logEntry);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            // For a 130-character string, the first line holds characters 0–55. The loop then
            // writes 56–111, then the last 18 characters from 112, and stops because 168 is not
            // below 130. A string exactly 112 long stops after one extra line.
            if (idenstring.Length > MAX_OPTIONS_WIDTH)
            {
                do
                {
                    numLinesToPrint++;
                    logEntry = idenstring.Substring(perLineOptLen * numLinesToPrint, Math.Min(perLineOptLen, longOptStrLen - perLineOptLen * numLinesToPrint));
                    sectionHeader = string.Format("{0,20}{1}", "", logEntry);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);
                } while ((perLineOptLen * (numLinesToPrint + 1)) < (longOptStrLen));
            }


            sectionHeader = string.Format("{0,-20}{1}", "Main FW Revision: ", CalMeasurement.Dut.FWRev);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            sectionHeader = string.Format("{0,-20}{1:g}", "ANA FPGA Revision: ", (uint)CalMeasurement.Dut.ReadLatch(anaFpgaAddr));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            // Only the low 8 bits of the PCI latch value are shown; the other two revisions are
            // shown in full.
            sectionHeader = string.Format("{0,-20}{1:g}", "PCI FPGA Revision: ", (uint)CalMeasurement.Dut.ReadLatch(pciFpgaAddr) & 0xff);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            sectionHeader = string.Format("{0,-20}{1:g}", "REF FPGA Revision: ", (uint)CalMeasurement.Dut.ReadLatch(refFpgaAddr));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionHeader);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");
        }

        /// <summary>
        /// Writes CSV logfile footer information. Called recursively
        /// </summary>
        /// <param name="measurement">Currently running task</param>
        /// <param name="outcome">Status of results</param>
        public override void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
        {
            string opName = measurement.OperationName;
            string logEntry = "";

            DateTime tmpDate;
            TimeSpan dtElapsed;
            bool displayedTestStepResult = false;

            tmpDate = DateTime.Now;
            // The elapsed time is measured from the mStartTime of the last WriteLogfileHeader
            // call.
            dtElapsed = tmpDate - mStartTime;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("\n\n{0,-20}{1} {2}", "Stop Timestamp: ", tmpDate.ToLongTimeString(), tmpDate.ToShortDateString()));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("{0,-20}{1}", "Elapsed Time:", dtElapsed.ToString()));

            logEntry = string.Format("{0,-20}", "Cal/Test Status: ");

            // The outcome enum name is written in upper case after the padded label.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logEntry + (outcome.ToString().ToUpper()));
        }
    }
}
