using System;
using System.Globalization;

using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.Apa.MfgTools.MfgUtils;


namespace Agilent.CalTest.Modules.MxgCalibration.Utilities
{
    /// <summary>
    /// Static helpers for the MXG adjustment measurements: log file hooks and reading the
    /// instrument error queue.
    /// </summary>
    public class MxgCalUtils
    {
        /***************************************************************************/
        /*** General MXG Utilities ***/
        /***************************************************************************/

        //=====================================================================
        // writeLogfileHeader():  Log file header hook
        //=====================================================================
        /// <summary>
        /// Log file header hook; writes nothing and always reports success
        /// </summary>
        /// <param name="measurement">calling measurement</param>
        /// <returns>true</returns>
        public static bool writeLogfileHeader(MxgAdjustmentBase measurement)
        {
            // Nothing is written, so callers can always treat the header step as passed.
            return true;
        }//end method


        //=====================================================================
        // writeLogfileFooter():  Log file footer hook
        //=====================================================================
        /// <summary>
        /// Log file footer hook; writes nothing and always reports success
        /// </summary>
        /// <param name="measurement">calling measurement</param>
        /// <param name="passStatus">pass/fail result (from success method argument)</param>
        /// <returns>true</returns>
        public static bool writeLogfileFooter(MxgAdjustmentBase measurement, PrimaryOutcome passStatus)
        {
            return true;
        }//end method


        //=====================================================================
        // writeLogfileFooter():  Overload writeLogfileFooter() with Boolean
        // passStatus
        //=====================================================================
        /// <summary>
        /// Log file footer hook taking a Boolean pass/fail result
        /// </summary>
        /// <param name="measurement">calling measurement</param>
        /// <param name="passStatus">pass/fail result (from success method argument)</param>
        /// <returns>true</returns>
        public static bool writeLogfileFooter(MxgAdjustmentBase measurement, bool passStatus)
        {
            // Maps the Boolean onto PrimaryOutcome so both footer overloads share one body.
            PrimaryOutcome passStatusLabel = passStatus ? PrimaryOutcome.Success : PrimaryOutcome.Failed;
            return writeLogfileFooter(measurement, passStatusLabel);

        }//end method


        // Function returns a copied substring of a input string from a given starting index and up to an ending index.
        private static void grabSubstring(string inputString, int startIndex, int stopIndex, out string outputString)
        {
            // Trim stop index
            if (stopIndex > inputString.Length)
            {
                // Clamping the stop index keeps Substring from throwing, e.g. "ABCDE" with 2 and
                // 10 gives "CDE".
                stopIndex = inputString.Length;
            }
            // Copy substring if we don't exceed the size of the input string
            if (startIndex <= inputString.Length)
            {
                // Needs 0 <= startIndex <= stopIndex; a startIndex equal to the length gives an
                // empty string.
                outputString = inputString.Substring(startIndex, stopIndex - startIndex);
            }
            else
            {
                // A start past the end gives an empty string instead of throwing.
                outputString = "";
            }

        }//end method


        //=====================================================================
        // checkInstErrors():  Reports instrument errors
        //=====================================================================
        public static bool checkInstErrors(IMxgAdjustment dut)
        {
            string errString = "";
            string errAnnounce = "";
            // This is the SCPI reply for an empty queue, and it ends the read loop.
            string errClear = "+0,No error";
            bool foundError = false;
            int numPrintedErr = 0;
            // The cap bounds the loop if the clear reply never comes back.
            int maxNumPrintedErr = 30;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Checking Instrument Errors.");
            dut.WriteDevice("SYST:ERR:COUN?");
            errString = dut.ReadDevice();
            // The count reply must parse as an integer, or Convert throws.
            if (Convert.ToInt32(errString, CultureInfo.InvariantCulture) > 0) foundError = true;

            // One SYST:ERR? is always sent, even when the count is zero; each query removes one
            // entry from the queue.
            errString = getInstError(dut);
            while (foundError && (errString != errClear) && (numPrintedErr < maxNumPrintedErr))
            {
                numPrintedErr++;
                // The number is padded to width 2, e.g. "Error  3: " followed by the reply.
                errAnnounce = string.Format("Error {0,2:d}: {1}", numPrintedErr, errString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programmer, errAnnounce);
                errString = getInstError(dut);
            }//end while

            if (foundError == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "No Instrument Errors Found.");
            }

            // True means errors were found, so this is the opposite of a pass flag.
            return foundError;

        }//end method


        //=====================================================================
        // getInstError(): Returns last entry from instrument error queue
        //=====================================================================
        public static string getInstError(IMxgAdjustment dut)
        {
            dut.WriteDevice("SYST:ERR?");
            return dut.ReadDevice();

        }//end method


        //=====================================================================
        // checkBit():  Returns whether the specified bit is set in decimalNumber
        //=====================================================================
        private static bool checkBit(int decimalNumber, int bitNumber)
        {
            // Walks a power-of-two marker up past the number, then subtracts markers from the top
            // down. Example: 5 (binary 101) with bit 0 takes away 4 and then 1, and gives true.
            int currentBit = 0;
            int bitMarker = 1;
            int tempNum = 0;
            bool bitIsSet = false;

            // Find current bit
            if (decimalNumber > 1)
            {
                // The second condition carries the marker beyond the number when the requested bit
                // is above its top bit; such bits read false.
                do
                {
                    bitMarker *= 2;
                    currentBit++;
                } while (bitMarker <= decimalNumber || currentBit + 1 < bitNumber);
            }

            tempNum = decimalNumber;
            do
            {
                bitMarker /= 2;
                currentBit--;

                if (tempNum >= bitMarker)
                {
                    tempNum -= bitMarker;

                    if (currentBit == bitNumber)
                    {
                        bitIsSet = true;
                    }
                }

            } while (currentBit >= bitNumber);

            return bitIsSet;

        }//end method

    }//end class MxgCalUtils
}
