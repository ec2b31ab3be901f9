namespace Agilent.CalTest.Modules.MxgCalibration
{
    /// <summary>
    /// Information about the DUT: model, firmware, serial number and options (implemented by DUTInfoService).
    /// </summary>
    public interface IDUTInfoService
    {
        /// <summary>
        /// Presence checks by name. The string formats are set by the implementing service.
        /// </summary>
        bool DevicePresent(string deviceName);
        bool OptionPresent(string optionString);
        string ModelNumber { get; }
        string FWRevision { get; }
        string SerialNumber { get; }
    }
}
