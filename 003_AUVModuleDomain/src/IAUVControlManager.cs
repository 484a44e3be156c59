using System.ComponentModel.Composition;

namespace AUVCoreDomain
{
    /// <summary>
    /// Run control of every module; StopModule stops only the module of that Name.
    /// </summary>
    [InheritedExport]
    public interface IAUVControlManager
    {
        void Strat();
        void Pause();
        void Stop();
        void StopModule(string moduleName);
    }
}
