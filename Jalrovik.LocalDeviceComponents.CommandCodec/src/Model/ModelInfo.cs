/*
 * Holds the per-model settings that decide which of two int-to-int logic tables applies to a
 * device. GetLogicTable picks the table from supportLevel. Only the ByFirmware level reads the
 * firmware string: GetCorrectedFirmwareVersion normalises it, then CheckFirmware compares it with
 * minFirmwareVersion. The fields are set by code elsewhere in the assembly and are only read here.
 */
using System;
using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Model
{
    internal class ModelInfo
    {
        internal string modelName;

        internal SupportLevel supportLevel;

        /// <summary>
        /// Read only for the ByFirmware level. It must contain at least one dot, and its last two
        /// dot-separated parts must be plain digits, because it is not normalised before int.Parse.
        /// </summary>
        internal string minFirmwareVersion;

        internal Dictionary<int, int> logicTableStandard;

        internal Dictionary<int, int> logicTableExtended;

        /// <summary>
        /// The firmwareVersion argument is ignored unless supportLevel is ByFirmware, and any other
        /// unmatched level returns null.
        /// </summary>
        internal Dictionary<int, int> GetLogicTable(string firmwareVersion)
        {
            if (supportLevel == SupportLevel.Standard)
            {
                return logicTableStandard;
            }
            else if (supportLevel == SupportLevel.Extended)
            {
                return logicTableExtended;
            }
            else if (supportLevel == SupportLevel.ByFirmware)
            {
                // firmware supports new logic
                if (CheckFirmware(firmwareVersion))
                {
                    return logicTableExtended;
                }
                // device firmware version is less than allowed
                else
                {
                    return logicTableStandard;
                }
             }
            //default value
            return null;                
        }
        /// <summary>
        /// Compares only the last two dot-separated parts as integers, next-to-last first. Against
        /// min "2.5.3", device "2.6.1" gives 5 &lt; 6, so true, while "2.5.2" ties on the middle
        /// part and then 3 &gt; 2 gives false. Earlier parts are not compared, so "1.5.3" and
        /// "9.5.3" rank as equal.
        /// </summary>
        private bool CheckFirmware(string firmwareVersion)
        {
            firmwareVersion = GetCorrectedFirmwareVersion(firmwareVersion);

            // 0.*.*
            //                  number-.***
            int lastDotIndexInMinFirmware = minFirmwareVersion.LastIndexOf('.');
            //             ***.ss-number.ss
            int nextDotIndexInMinFirmware = minFirmwareVersion.LastIndexOf(
                                            '.', lastDotIndexInMinFirmware - 1);

            // Collects the characters between the last two dots. With only one dot, nextDot is -1
            // and the part starts at index 0, so "5.3" yields 5.
            string valueInMinFirmware = "";
            for (int counter = nextDotIndexInMinFirmware + 1; counter < lastDotIndexInMinFirmware; counter++)
            {
                valueInMinFirmware = valueInMinFirmware + minFirmwareVersion[counter];
            }
            int minValue = int.Parse(valueInMinFirmware);

            // 0.*.*
            //                  number-.***
            int lastDotIndexInDeviceFirmware = firmwareVersion.LastIndexOf('.');
            //             ***.ss-number.ss
            int nextDotIndexInDeviceFirmware = firmwareVersion.LastIndexOf(
                                             '.', lastDotIndexInDeviceFirmware - 1);

            string valueInDeviceFirmware = "";
            for (int counter = nextDotIndexInDeviceFirmware + 1; counter < lastDotIndexInDeviceFirmware; counter++)
            {
                valueInDeviceFirmware = valueInDeviceFirmware + firmwareVersion[counter];
            }
            int deviceValue = int.Parse(valueInDeviceFirmware);

            if (minValue > deviceValue)
            {
                return false;
            }
            else if (minValue < deviceValue)
            {
                return true;
            }

            // compare *.-number.elements
            valueInMinFirmware = "";
            // Equal middle parts fall through to the last part, which is compared with <=, so an
            // identical version counts as supported.
            for (int counter = lastDotIndexInMinFirmware + 1; counter < minFirmwareVersion.Length; counter++)
            {
                valueInMinFirmware = valueInMinFirmware + minFirmwareVersion[counter];
            }
            minValue = int.Parse(valueInMinFirmware);
            valueInDeviceFirmware = "";
            for (int counter = lastDotIndexInDeviceFirmware + 1; counter < firmwareVersion.Length; counter++)
            {
                valueInDeviceFirmware = valueInDeviceFirmware + firmwareVersion[counter];
            }
            deviceValue = int.Parse(valueInDeviceFirmware);

            return (minValue <= deviceValue);
        }

        /// <summary>
        /// Replaces every character that is not a digit or a dot with '0', keeping the length and
        /// dot positions. For example "1.0.2b" becomes "1.0.20", whose last part then parses as 20.
        /// </summary>
        private static string GetCorrectedFirmwareVersion(string firmwareVersion)
        {            
            string correctedFirmwareVersion = "";

            foreach(char symbol in firmwareVersion)
            {
                if (Char.IsDigit(symbol) || symbol == '.')
                {
                    correctedFirmwareVersion = correctedFirmwareVersion + symbol;
                }
                else                 
                {
                    correctedFirmwareVersion = correctedFirmwareVersion + '0';
                }
            }
            return correctedFirmwareVersion;
        }
    }
}
