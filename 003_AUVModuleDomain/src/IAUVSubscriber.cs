/*
 * Subscriber contract that receives string key-value data tagged with a component ID.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace AUVModuleDomain
{
    [InheritedExport]
    public interface IAUVSubscriber : IAUVBase
    {
        void UpdateData(string componentID, IDictionary<string, string> data);
    }
}
