/*
 * Maps a nullable int to QualityImprovementState: null gives Missing, a value equal to a defined
 * member is cast to it, and any other number gives Unknown.
 */
using System;

namespace BranoTor.MonitoredServices
{
    public static class QualityImprovementStateExtensions
    {
        public static QualityImprovementState FromInt(this int? value)
        {
            if (value is null)
            {
                return QualityImprovementState.Missing;
            }

            if (Enum.IsDefined(typeof(QualityImprovementState), value))
            {
                return (QualityImprovementState)value;
            }
            else
            {
                return QualityImprovementState.Unknown;
            }
        }
    }
}
