/*
 * Contract for hardware that takes string commands; GetData is also passed an IAUVHardwareControl
 * module.
 */
using System.ComponentModel.Composition;

namespace AUVModuleDomain
{
    [InheritedExport]
    public interface IAUVHardware : IAUVBase
    {
        void SendCommand(string command);
        
        void GetData(string command, IAUVHardwareControl module);
    }
}
