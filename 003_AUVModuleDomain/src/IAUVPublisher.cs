/*
 * Publisher contract where subscribers are registered under a string ID and data comes back as
 * string key-value pairs.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace AUVModuleDomain
{
    [InheritedExport]
    public interface IAUVPublisher : IAUVBase
    {
        void AddSubscriber(string ID, IAUVSubscriber subscriber);
        void RemoveSubscriber(string ID);
        IDictionary<string, string> GetData();
        void RequestData(string request, IAUVSubscriber subscriber);
        
    }
}
