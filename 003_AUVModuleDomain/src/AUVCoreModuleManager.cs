using System;
using System.ComponentModel.Composition;

namespace AUVCoreDomain
{
    /// <summary>
    /// The module manager as the console drives it; config is the modules' configuration path.
    /// </summary>
    [InheritedExport]
    public interface AUVCoreModuleManager : IAUVModuleManager, IDisposable
    {
        void Initilize(string config);
    }
}
