/*
 * Says whether a CPU sample is valid, or names why it was rejected.
 */
namespace SydaFen.Services.Hardware;

public enum CpuSampleStatus
{
    Valid,
    WindowTooShort,
    CounterWentBackwards,
    Inconsistent
}
