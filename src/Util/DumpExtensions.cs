using MellaLor.Logging;

namespace MellaLor.Util
{
    /// <summary>
    /// Dump writes a value, with a description, to the diagnostic log and returns the value.
    /// </summary>
    internal static class DumpExtensions
    {
        public static T Dump<T>(this T value, string description)
        {
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"{description} : {value}"));
            return value;
        }
    }
}
