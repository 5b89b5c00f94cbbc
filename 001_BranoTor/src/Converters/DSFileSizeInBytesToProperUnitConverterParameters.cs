using System.Windows;
using System.Windows.Markup;

namespace BranoTor.Converters
{
    /// <summary>
    /// Options for the DSFileSizeInBytesToProperUnitConverter.
    /// </summary>
    public enum DSFileSizeInBytesToProperUnitConverterParameters
    {
        /// <summary>
        /// Selects how the converter formats a byte count: keep or omit the unit text, or force
        /// gigabytes or megabytes.
        /// </summary>
        KeepUnit, OmitUnit, ForceGb, ForceMb
    }
}
