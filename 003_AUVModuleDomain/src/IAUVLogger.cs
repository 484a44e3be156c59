/*
 * Defines a logging contract where every method takes a component ID and timestamp, plus a
 * LogMessageType enum.
 */
using System;
using System.ComponentModel.Composition;

namespace AUVModuleDomain
{
    [InheritedExport]
    public interface IAUVLogger
    {
        void LogData(string componentID, DateTime timeStamp, string messageBody);
        void LogError(string componentID, DateTime timeStamp, string errorcomponentID, String errorDescription);
        void LogNotResponding(string componentID, DateTime timeStamp, string errorcomponentID, String errorDescription);
        void LogStatus(string componentID, DateTime timeStamp, string messageBody);
    }

    public enum LogMessageType
    {
        Action = 0,
        Status = 1,
        /// <summary>
        /// Error is -1, so it orders below every other message type.
        /// </summary>
        Error = -1,
        Information = 2,
    }
}
