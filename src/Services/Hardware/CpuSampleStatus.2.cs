/*
 * Marks a CPU sample Valid or names one of three other outcomes.
 */
namespace SydaFen.Services.Hardware;

public enum CpuSampleStatus
{
    Valid,
    WindowTooShort,
    CounterWentBackwards,
    Inconsistent
}
