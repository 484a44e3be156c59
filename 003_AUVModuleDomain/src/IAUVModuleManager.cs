using System.ComponentModel.Composition;
using AUVModuleDomain;

namespace AUVCoreDomain
{
    /// <summary>
    /// Takes the fault reports that the logger forwards.
    /// </summary>
    [InheritedExport]
    public interface IAUVModuleManager
    {
        void ReportModule(LogMessage message);
    }
}
