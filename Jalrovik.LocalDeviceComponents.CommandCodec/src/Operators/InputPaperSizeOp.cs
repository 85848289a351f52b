/*
 * Translates the paper size token a device reports for an input tray into a display name, using a
 * static table filled once in the static constructor. ParseValue overrides the base class hook for
 * turning a raw value into text. A token missing from the table yields "Unknown".
 */
using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves input paper size of current device.
    /// </summary>
    public class InputPaperSizeOp : BaseInputOp
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so "letter" would not match "LETTER".
        /// </summary>
        private static readonly Dictionary<string, string> paperSizes = new Dictionary<string, string>();

        /// <summary>
        /// Static constructor
        /// </summary>
        static InputPaperSizeOp()
        {
            paperSizes["LETTER"] = "Letter";
            paperSizes["LETTER-R"] = "Letter-R";
            paperSizes["LEGAL"] = "Legal";
            paperSizes["LEDGER"] = "Ledger";    //11x17
            paperSizes["LEDGERWIDE"] = "Ledger Wide";
            paperSizes["STATEMENT"] = "Statement"; //5x8.5
            paperSizes["STATEMENT-R"] = "Statement-R";
            paperSizes["FF8.5X13.5"] = "8.5x13.5";
            paperSizes["FF12X18"] = "12x18";
            paperSizes["A3"] = "A3";
            paperSizes["A3WIDE"] = "A3 Wide";
            paperSizes["A4"] = "A4";
            paperSizes["A4-R"] = "A4-R";
            paperSizes["A5"] = "A5";
            paperSizes["A5-R"] = "A5-R";
            paperSizes["A6"] = "A6";
            paperSizes["B4"] = "B4";
            paperSizes["B5"] = "B5";
            paperSizes["B5-R"] = "B5-R";
            paperSizes["B6"] = "B6";
            paperSizes["ISOB5"] = "ISO B5";
            paperSizes["MONARCH"] = "Envelope Monarch";
            paperSizes["DL"] = "Envelope DL";
            paperSizes["C4"] = "Envelope C4";
            paperSizes["C5"] = "Envelope C5"; //6.375x9
            paperSizes["COM6"] = "Envelope #6";
            paperSizes["COM9"] = "Envelope #9";
            paperSizes["COM10"] = "Envelope #10";
            paperSizes["EXECUTIVE"] = "Executive";
            // The ROC-prefixed and plain 16K tokens give the same names, as do FF8.5X13.5 and
            // MO216X340, and FF12X18 and FB12X18. Distinct tokens can therefore produce equal
            // output.
            paperSizes["ROC8K"] = "8K";
            paperSizes["ROC16K"] = "16K";
            paperSizes["ROC16K-R"] = "16K-R";
            paperSizes["16K"] = "16K";
            paperSizes["16K-R"] = "16K-R";
            paperSizes["SPECIAL2"] = "Special 2"; //216x296
            paperSizes["SPECIAL1"] = "Special 1"; //368x514
            paperSizes["FOLIO"] = "Folio";       //210x330
            paperSizes["OFICIO2"] = "Oficio II"; //216x344
            paperSizes["YOUKEI2"] = "Youkei 2";  //114x162
            paperSizes["YOUKEI4"] = "Youkei 4";  //105x235
            paperSizes["JPOST"] = "Hagaki";      //100x148
            paperSizes["JPOSTD"] = "Oufuku Hagaki"; //148x200
            paperSizes["CUSTOM"] = "Custom";         //0x0
            paperSizes["OTHER"] = "Other";
            // An explicit UNKNOWN token gives the same text as the fallback in ParseValue.
            paperSizes["UNKNOWN"] = "Unknown";
            paperSizes["MO216X340"] = "8.5x13.5";    //216x340
            paperSizes["FB12X18"] = "12x18";          //0xFB        
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public InputPaperSizeOp()
            : base(2)
        {
        }

        /// <summary>
        /// Parse a value from device
        /// </summary>
        /// <param name="value"></param>
        /// <returns>The parsed value</returns>
        protected override string ParseValue(string value)
        {
            string paperName;
            // Exact lookup with no trimming. Anything unlisted, including an empty string, becomes
            // "Unknown".
            if(!paperSizes.TryGetValue(value, out paperName))
            {
                paperName = "Unknown";
            }
            return paperName;
        }
    } 
}
