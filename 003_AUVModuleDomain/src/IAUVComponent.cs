/*
 * Defines a pluggable component contract for configuration, status, shutdown, subscription wiring
 * and logger injection, exported under this interface through MEF.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace AUVModuleDomain
{
    [InheritedExport]
    public interface IAUVComponent : IAUVBase
    {
        void Initilize(string config);
        string Status();
        void Kill();
        IList<string> GetSubscriptionList();
        void InitilizeSubscriprions(IDictionary<string, IAUVPublisher> publishers);
        void InitilizeLogger(IAUVLogger logger);
    }
}
