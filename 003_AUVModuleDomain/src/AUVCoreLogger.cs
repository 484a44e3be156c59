using System;
using System.ComponentModel.Composition;
using AUVModuleDomain;

namespace AUVCoreDomain
{
    /// <summary>
    /// The logger as the console drives it; logPath is the folder of the log file.
    /// </summary>
    [InheritedExport]
    public interface AUVCoreLogger : IAUVLogger, IDisposable
    {
        void Initilize(string logPath);
    }
}
