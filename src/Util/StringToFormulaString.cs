/*
 * Turns any string into a quoted string literal for a Visio formula, doubling each embedded double
 * quote; null input yields an empty literal.
 */
using System;

namespace MellaLor.Util
{
    /**
     * StringToFormulaString	
     * 
     * Converts string into a visio formula.Begins and ends with a double quotes
     * **/
    public sealed class StringToFormulaString
    {

        public static string StringToFormulaForString(string inputValue)
        {
            string resultStringValue = "";

            string doubleQuotation = "\"";
            string escapedDoubleQuote = "\"\"";

            try
            {
                resultStringValue = inputValue ?? string.Empty;
                // Quotes are doubled before wrapping so the outer quotes stay single; e.g. say
                // "hi" becomes say ""hi"", then "say ""hi""".
                resultStringValue = resultStringValue.Replace(doubleQuotation, escapedDoubleQuote);
                resultStringValue = doubleQuotation + resultStringValue + doubleQuotation;
            }
            catch (Exception)
            {
                // Rethrows the caught exception unchanged, keeping its stack trace.
                throw;
            }

            return resultStringValue;
        }
    }
}
