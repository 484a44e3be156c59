/*
 * Holds one log entry's type, timestamp, source and target module names and text, and can
 * duplicate itself.
 */
using System;

namespace AUVModuleDomain
{
    public class LogMessage
    {
        public LogMessageType LogMessageType { get; set; }
        public DateTime TimeStamp { get; set; }
        public String ModulName { get; set; }
        public String TargetModule { get; set; }
        public String Message { get; set; }

        /// <summary>
        /// Copies all five properties; as strings are immutable and the rest are value types,
        /// changing either instance never affects the other.
        /// </summary>
        public LogMessage ReturnCopy()
        {
            LogMessage lm = new LogMessage();
            lm.LogMessageType = this.LogMessageType;
            lm.Message = this.Message;
            lm.ModulName = this.ModulName;
            lm.TargetModule = this.TargetModule;
            lm.TimeStamp = this.TimeStamp;
            return lm;
        }

        public LogMessage() { }
    }

    
}
