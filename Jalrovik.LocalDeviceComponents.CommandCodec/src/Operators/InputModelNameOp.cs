/*
 * Builds display names for a device's input trays from three replies sent as one batch: tray
 * status, unit names and configuration. GetValue splits the reply and parses each part into rows
 * with ParseTable. It keeps only the "INTRAY" unit-name rows and passes all three tables to
 * GetValueInternal, which names each tray through getUnitNameByIndex. The second column of the
 * first configuration row decides whether position 0 is a multipurpose tray ("MP" or "BYPASS") or
 * a bulk feeder ("BF").
 */
using System;
using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves input model name count of current device.
    /// </summary>
    public class InputModelNameOp : BaseOperator
    {

        /// <summary>
        /// Marker passed to ParseTable for the tray status reply; the two constants below do the
        /// same for the unit-name and configuration replies.
        /// </summary>
        public const string INTRAY_STATUS_START_MARKER = "IN TRAY STATUS";        

        public const string UNIT_NAME_START_MARKER = "UNIT NAME";    
        
        public const string IN_TRAYS_START_MARKER = "IN TRAYS"; 

        private bool isFullPrintMode;

        /// <summary>
        /// Default constructor
        /// </summary>
        public InputModelNameOp()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="isFullPrintMode">Is Full Print Mode</param>
        public InputModelNameOp(bool isFullPrintMode)
        {
            this.isFullPrintMode = isFullPrintMode;
        }
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // The order of these three commands fixes the order of the reply parts, which GetValue
            // reads as items 0, 1 and 2.
            return "@PJL INFO KINTRAYSTATUS" + BaseOperator.COMMANDS_SEPARATOR +
                   "@PJL INFO KUNITNAME" + BaseOperator.COMMANDS_SEPARATOR +
                   "@PJL INFO CONFIG";                   
        }

        private string getUnitNameByIndex(int i, bool isMPTrayInstalled, bool isBulkFeederInstalled, List<string[]> unitNameTable, List<string[]> intrayStatusTable)
        {
            // Without an MP tray or bulk feeder, position 0 is a cassette, so numbering shifts by
            // one and i = 0 gives "Cassette 1". With an MP tray, i = 0 gives "MP Tray" and i = 1
            // gives "Cassette 1".
            int cassetteIndex = (isMPTrayInstalled || isBulkFeederInstalled) ? i : i + 1;

            string cassetteString = (isMPTrayInstalled) && cassetteIndex == 0 ? "MP Tray" : "Cassette " + cassetteIndex;

            if(i == 0)
            {
                if(isBulkFeederInstalled)
                {
                    if (unitNameTable != null && 
                        unitNameTable.Count > 0 && 
                        unitNameTable[0] != null &&
                        unitNameTable[0].Length > 2)
                    {    
                        cassetteString = unitNameTable[0][2];
                    }
                }
            }
            else
            {
                // Unit-name rows are aligned to the end of the status rows. With 4 INTRAY rows and
                // 5 status rows, i = 3 reads row 2.
                int trayIndex = unitNameTable.Count - intrayStatusTable.Count + i;

                if(isBulkFeederInstalled)
                {
                    // With a bulk feeder the check below is made on the preceding row, and the
                    // increment inside restores the original index before the name is read.
                    trayIndex--;
                }

                if (trayIndex >= 0
                    && unitNameTable != null && unitNameTable.Count > trayIndex
                    && unitNameTable[trayIndex] != null &&
                    unitNameTable[trayIndex].Length > 2 &&
                    !String.IsNullOrEmpty(unitNameTable[trayIndex][2]))
                {
                    if (isBulkFeederInstalled)
                    {
                        trayIndex++;
                    }
                    cassetteString = unitNameTable[trayIndex][2];
                }
            }

            return cassetteString;
        }
        public string GetValueInternal(List<string[]> intrayStatusTable, List<string[]> unitNameTable, 
            List<string[]> configTable, int index)
        {
            string value = "";

            // An empty configuration table makes this line throw, and GetValue turns that into
            // UnexpectedResponseException.
            bool isMPTrayInstalled = configTable[0][1] == "MP" || configTable[0][1] == "BYPASS";
            bool isBulkFeederInstalled = configTable[0][1] == "BF";
            if (index == 0)
            {
                for (int i = 0; i < intrayStatusTable.Count; i++)
                {
                    value = value + getUnitNameByIndex(i, isMPTrayInstalled, isBulkFeederInstalled, unitNameTable, intrayStatusTable) + ";";
                }
                // Cuts the trailing ';'. GetValue calls this only when there is at least one
                // status row, so the string is never empty here.
                value = value.Substring(0, value.Length - 1);
            }
            else
            {
                value = getUnitNameByIndex(index - 1, isMPTrayInstalled, isBulkFeederInstalled, unitNameTable, intrayStatusTable);
            }
            return value;
        }

        private List<string[]> cleanupUnitNameTable(List<string[]> unitNameTable)
        {
            // Rows whose first column is not "INTRAY" are dropped, so that row positions line up
            // with the tray arithmetic in getUnitNameByIndex.
            return unitNameTable.FindAll(el => el != null && el[0] != null && el[0] == "INTRAY");            
        }
        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Index of the requested value. If index is 0 returned all possible values.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            try
            {
                string[] responseSet = BaseOperator.SeparateResponses(response);
                if (responseSet.Length < 3)
                {
                    throw new CommandCodecException("Unexpected response from device.");
                }

                string intrayStatus = responseSet[0];
                string unitNameStr = responseSet[1];
                string configStr = responseSet[2];

                List<string[]> intrayStatusTable = ParseTable(intrayStatus, INTRAY_STATUS_START_MARKER);

                List<string[]> unitNameTable =  ParseTable(unitNameStr, UNIT_NAME_START_MARKER);

                List<string[]> configTable = ParseTable(configStr, IN_TRAYS_START_MARKER);

                unitNameTable = cleanupUnitNameTable(unitNameTable);

                // Index 0 requests all trays, and an index up to the status row count names a
                // single tray. Anything larger is rejected.
                if (intrayStatusTable.Count > 0 && intrayStatusTable.Count >= index)
                {
                    return GetValueInternal(intrayStatusTable, unitNameTable, configTable, index);
                }
                throw new CommandCodecException(String.Format("Index {0} isn't supported by current device.", index));
            }
            catch(CommandCodecException)
            {
                // Codec errors, including the index rejection above, pass through unchanged. Only
                // other failures, such as a parse or indexing error, are wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new UnexpectedResponseException(CleanUpResponse(ex.Message));
            }
        }
    }
}
