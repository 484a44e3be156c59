using System.ComponentModel.Composition;

namespace AUVCoreDomain
{
    /// <summary>
    /// The control manager as the console drives it.
    /// </summary>
    [InheritedExport]
    public interface AUVCoreControlManager : IAUVControlManager
    {
        void GlobalStop();
    }
}
