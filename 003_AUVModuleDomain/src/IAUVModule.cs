/*
 * Extends the component contract with Start, Stop and Pause run control.
 */
using System.ComponentModel.Composition;

namespace AUVModuleDomain
{
    [InheritedExport]
    public interface IAUVModule : IAUVComponent
    {
        void Start();
        void Stop();
        void Pause();
    }
}
