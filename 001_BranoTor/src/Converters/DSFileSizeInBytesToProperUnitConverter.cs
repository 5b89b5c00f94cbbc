/*
 * Turns a byte count into display text for WPF bindings. It is a markup extension whose
 * ProvideValue returns the instance itself, so XAML can create it inline. Convert takes its mode
 * from the Parameter fixed at construction, not from the binding's converter parameter. It then
 * picks an order, a power of 1024, either forced by the mode or derived from the size. It divides
 * by that power and appends the matching localized abbreviation from Units, except in the OmitUnit
 * and ForceGb modes. A value that is not a long produces "0", with the byte unit in the other
 * modes.
 */
using VelbeTra;
using SiControls;
using System;
using System.Globalization;
using System.Windows.Data;

namespace BranoTor.Converters
{
    [ValueConversion(typeof(Int64), typeof(string))]
    public class DSFileSizeInBytesToProperUnitConverter : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Indexed by order: 0 is bytes and 4 is tera. GetOrderFromFileSizeInBytes never returns
        /// more than the last index, so Units[order] stays in range.
        /// </summary>
        private static string[] Units { get; } = new string[]
            {
                VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_ByteAbbreviation"),
                VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_KiloByteAbbreviation"),
                VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_MegaByteAbbreviation"),
                VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_GigaByteAbbreviation"),
                VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_TerraByteAbbreviation")
            };

        /// <summary>
        /// Set only in a constructor, so one instance always uses the same mode; the parameter
        /// argument of Convert is never read.
        /// </summary>
        private DSFileSizeInBytesToProperUnitConverterParameters Parameter { get; }

        public DSFileSizeInBytesToProperUnitConverter()
        {
            // KeepUnit matches neither Force branch in Convert, so the order is derived from the
            // size.
            Parameter = DSFileSizeInBytesToProperUnitConverterParameters.KeepUnit;
        }

        public DSFileSizeInBytesToProperUnitConverter(DSFileSizeInBytesToProperUnitConverterParameters parameter)
        {
            Parameter = parameter;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valueOutput = "0";
            int order = 0;

            if (value is long)
            {
                var fileSize = (long)value;

                if (Parameter == DSFileSizeInBytesToProperUnitConverterParameters.ForceGb)
                {
                    order = 3;

                    // Gives a fractional value rounded to two decimals, and the return below adds
                    // no unit to it, e.g. 1,610,612,736 bytes gives 1.5.
                    valueOutput = FileSizeInBytesToGb(fileSize).ToString();
                }
                else if(Parameter == DSFileSizeInBytesToProperUnitConverterParameters.ForceMb)
                {
                    order = 2;

                    // Here the size is divided with integer division, so 1,572,864 bytes (1.5 MiB)
                    // shows as "1 MB" and anything under 1 MiB shows as "< 1 MB".
                    valueOutput = FileSizeInBytesToMb(fileSize);
                }
                else
                {
                    // For example, 5,000,000 bytes gives order 2, and 5,000,000 / 1024 / 1024
                    // truncates to 4, shown as "4 MB".
                    order = GetOrderFromFileSizeInBytes(fileSize);

                    valueOutput = FileSizeInBytesToProperUnit(fileSize, order).ToString();
                }
            }

            // OmitUnit and ForceGb return the bare number; KeepUnit and ForceMb append a space and
            // the unit for the chosen order.
            return Parameter == DSFileSizeInBytesToProperUnitConverterParameters.OmitUnit || Parameter == DSFileSizeInBytesToProperUnitConverterParameters.ForceGb ? valueOutput : $"{valueOutput} {Units[order]}";
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        /// <summary>
        /// Each step is integer division, so fractions are dropped at every step rather than once
        /// at the end.
        /// </summary>
        private static long FileSizeInBytesToProperUnit(long fileSize, int order)
        {
            for (int i = 0; i < order; i++)
            {
                fileSize /= 1024L;
            }

            return fileSize;
        }

        private static string FileSizeInBytesToMb(long fileSize)
        {
            double result = FileSizeInBytesToProperUnit(fileSize, 2);
            result = Math.Round(result, 2);

            // The value is a whole number of MiB, so this branch is taken exactly when the size is
            // below 1,048,576 bytes.
            if (result < 0.5)
            {
                return $"< 1";
            }
            else
            {
                return result.ToString();
            }
        }

        private static double FileSizeInBytesToGb(long fileSize)
        {
            double result = fileSize;
            for (int i = 0; i < 3; i++)
            {
                result /= 1024d;
            }
            
            return Math.Round(result, 2);
        }

        /// <summary>
        /// Counts how many times the size can be divided by 1024 while it is still at least 1024:
        /// 1023 gives 0 and 1024 gives 1. The count stops at 4, so sizes of 1024 TB and more still
        /// show in TB. Negative sizes stay at 0.
        /// </summary>
        private static int GetOrderFromFileSizeInBytes(long fileSize)
        {
            int order = 0;

            while (fileSize >= 1024 && order < Units.Length - 1)
            {
                order++;
                fileSize /= 1024;
            }

            return order;
        }
    }
}
