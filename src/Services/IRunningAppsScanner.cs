/*
 * Contract for a single synchronous scan that returns a list of running-app records.
 */
using System.Collections.Generic;

namespace SydaFen.Services
{
    public interface IRunningAppsScanner
    {
        List<RunningAppInfo> Scan();
    }
}
