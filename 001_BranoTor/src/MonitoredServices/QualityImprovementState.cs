/*
 * Agreed is 1, NotAgreed 0; negatives mark unknown or missing.
 */
namespace BranoTor.MonitoredServices
{
    public enum QualityImprovementState
    {
        Unknown = -1,
        Missing = -2,
        Agreed = 1,
        NotAgreed = 0
    }
}
