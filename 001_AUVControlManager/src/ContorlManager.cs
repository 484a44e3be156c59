/*
 * Declares a disposable class whose Dispose method has an empty body.
 */
using System;

namespace AUVControlManager
{
    public class ContorlManager:IDisposable
    {
        public void Dispose()
        {
        }
    }
}
