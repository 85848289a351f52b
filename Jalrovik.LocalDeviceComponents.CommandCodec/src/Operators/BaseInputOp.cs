using System;
using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Base class for values read per input tray from the tray status table, one column of it.
    /// </summary>
    public abstract class BaseInputOp : BaseOperator
    {
        private readonly int column;

        /// <param name="column">The 0-based column of the tray status row that holds the value.</param>
        protected BaseInputOp(int column)
        {
            this.column = column;
        }

        public override string GetCommand(string initResponse)
        {
            return "@PJL INFO KINTRAYSTATUS";
        }

        /// <summary>
        /// Turns the device's code into the value shown.
        /// </summary>
        protected abstract string ParseValue(string value);

        public override string GetValue(string response, int index)
        {
            List<string[]> rows = ParseTable(response, InputModelNameOp.INTRAY_STATUS_START_MARKER);
            if (rows.Count == 0 || index > rows.Count)
            {
                throw new CommandCodecException(String.Format("Index {0} isn't supported by current device.", index));
            }

            List<string> values = new List<string>();
            for (int row = index == 0 ? 0 : index - 1; row < (index == 0 ? rows.Count : index); row++)
            {
                if (rows[row].Length <= column)
                {
                    throw new UnexpectedResponseException(CleanUpResponse(response));
                }
                values.Add(ParseValue(rows[row][column]));
            }

            ClearError();
            return String.Join(";", values.ToArray());
        }
    }
}
