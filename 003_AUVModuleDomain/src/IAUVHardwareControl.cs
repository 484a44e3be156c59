/*
 * Contract for modules that accept string responses from hardware.
 */
using System.ComponentModel.Composition;

namespace AUVModuleDomain
{
    [InheritedExport]
    public interface IAUVHardwareControl : IAUVBase
    {
        void ReciveHardwareResponse(string data);
    }
}
