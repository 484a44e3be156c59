#region USING
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using AUVModuleDomain;
using System.IO;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using AUVCoreDomain;


#endregion


namespace AUVLogManager
{
    /// <summary>
    /// logger sinifinin MEF disinda olusturulabilmesi
    /// extra metotlar tasinabilmesi icin
    /// IAUVLogger yerine LoggerManager kullanilir IAUVLogger'i implement eder
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LoggerManager:IDisposable,IAUVLogger,AUVCoreLogger
    {   
        #region FIELDS
        /// <summary>
        /// log mesajlarini xml formatina sifirlayan serilizer, xml degil xML'i serilize!
        /// </summary>
        private System.Xml.Serialization.XmlSerializer messageSerilizer;
        /// <summary>
        /// LOG MESAJLARI BUFFERDA DUZENLENIYOR
        /// </summary>
        private Queue<LogMessage> logQueue;// logdata objesi
        /// <summary>
        /// asenkron iletilen loglari sirasi geldiginde localde dosyaya yazan thread
        /// </summary>
        private System.Threading.Thread loggerThread;
        /// <summary>
        /// log bufferine ileti geldiginde threadi devreye sokan signal sinifi
        /// </summary>
        private System.Threading.EventWaitHandle logWaiter;
        /// <summary>
        /// olusturulacak log dosyasinin tam adi
        /// </summary>
        private string filePath;

        /// <summary>
        /// Filled by MEF composition, so it is not yet set while the constructor runs.
        /// </summary>
        [Import]
        private AUVCoreDomain.IAUVControlManager controlManager;
        [Import]
        private AUVCoreDomain.IAUVModuleManager moduleManager;

        private object locker = new object();

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// constructor loggerin ihtiyaci olan verileri olusturuyor
        /// </summary>
        public LoggerManager()
        {
           
            InitilizeWork();
        }
        #endregion

        #region DISPOSE

        

        private XmlWriter loggerWriter;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// finalizer
        /// </summary>
        ~LoggerManager()
        {
            // Called from the finalizer, disposing is false, so neither the thread nor the writer
            // is touched.
            Dispose(false);
        }
        /// <summary>
        /// idisposeable overload
        /// calisan log threadini durdurur ve writeri kapatir
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Shutdown only runs when the worker has been started and is still alive; if
                // Initilize was never called the thread is Unstarted and nothing is closed.
                if ((loggerThread.ThreadState & (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Unstarted)) == 0)
                {
                   
                    // A null message is the stop signal for the worker, which is why Enqueue
                    // rejects null from callers.
                    lock (locker)
                        logQueue.Enqueue(null);
                    logWaiter.Set();
                    // Join must come before Close so the worker can write the closing DATA tag and
                    // finish any queued messages first.
                    loggerThread.Join();
                    loggerWriter.Close();
                    
                }
            }
        }

        #endregion

        #region AUVLOGGER IMPL


        void IAUVLogger.LogData(string componentID, DateTime timeStamp, string messageBody)
        {
            LogMessage logmessage = new LogMessage();
            logmessage.LogMessageType = LogMessageType.Information;
            logmessage.ModulName = componentID;
            logmessage.TimeStamp = timeStamp;
            logmessage.TargetModule = "-";
            logmessage.Message = messageBody;
            Enqueue(logmessage);
        }

        void IAUVLogger.LogError(string componentID, DateTime timeStamp, string errorcomponentID, string errorDescription)
        {
            LogMessage logmessage = new LogMessage();
            logmessage.LogMessageType = LogMessageType.Error;
            logmessage.ModulName = componentID;
            logmessage.TimeStamp = timeStamp;
            logmessage.TargetModule = errorcomponentID;
            logmessage.Message = "ERROR: "+errorDescription;
            Enqueue(logmessage);
        }

        void IAUVLogger.LogNotResponding(string componentID, DateTime timeStamp, string errorcomponentID, string errorDescription)
        {
            LogMessage logmessage = new LogMessage();
            logmessage.LogMessageType = LogMessageType.Error;
            logmessage.ModulName = componentID;
            logmessage.TimeStamp = timeStamp;
            logmessage.TargetModule = errorcomponentID;
            logmessage.Message ="NOT RESPONDING: "+errorDescription;
            Enqueue(logmessage);
        }

        void IAUVLogger.LogStatus(string componentID, DateTime timeStamp, string messageBody)
        {
            LogMessage logmessage = new LogMessage();
            logmessage.LogMessageType = LogMessageType.Status;
            logmessage.ModulName = componentID;
            logmessage.TimeStamp = timeStamp;
            logmessage.TargetModule = "-";
            logmessage.Message = messageBody;
            Enqueue(logmessage);
        }
        #endregion
        #region LOG WORK



        /// <summary>
        /// managerlarda managed codelarda bulunan calisma fonksiyonlari
        /// InitilizeWork FIELDLARI VS CONFIG.LAR CALISTIRIR
        /// WORK DA SORUCE CODE YAZILARAK CALISABILIR
        /// </summary>
        private void InitilizeWork()
        {  
            // logqueue memory dataya loglari yaziyor localde yazdirilmak icin nesne instantiate ediliyor
            logQueue = new Queue<LogMessage>();

            //xml olarak destinationa yollanmak icin serilizer aciliyor
            messageSerilizer = new XmlSerializer(typeof(LogMessage));
            
            logWaiter = new AutoResetEvent(false);

            loggerThread = new Thread(LoggerWork);
            loggerThread.Priority = ThreadPriority.Highest;

        }


        /// <summary>
        /// master threaderin calistirdigi yerel loglari yazan threaderin calisma fonksiyonu
        /// queue bufferda mesaj oldugunda yaziliyor, yoksa thread wait haline geciyor
        /// </summary>
        private void LoggerWork()
        {
            while (true)
            {  
                LogMessage lm =null;
                // Only the dequeue is locked; writing and reporting happen outside the lock so
                // callers of Enqueue never wait on file I/O.
                lock (locker)
                    if (logQueue.Count > 0)
                    {// Processing
                        lm = logQueue.Dequeue();
                        if (lm == null)                            
                            break;
                    }

                // An AutoResetEvent stays signalled if Set runs while the worker is busy, so the
                // next WaitOne returns at once and no queued message is left waiting.
                if (lm != null)
                {
                    WriteToLog(lm);
                    CheckMessage(lm);
                    
                }
                else
                {
                    // Waiting for next events
                    logWaiter.WaitOne();
                }
            }
            
                // Closes the DATA element and document after the stop signal, so the file ends as
                // well-formed XML.
                if (loggerWriter != null)
                {
                    loggerWriter.WriteEndDocument();
                }
            
        }   
        
        private void CheckMessage(LogMessage message)
        {
            // Messages from the module manager itself are not reported back to it.
            if (message.ModulName == "ModuleManager")
                return;
            
            // Both LogError and LogNotResponding use the Error type, so both are forwarded to the
            // module manager, when composition supplied one.
            if(message.LogMessageType == LogMessageType.Error && moduleManager != null)
                moduleManager.ReportModule(message);
        
        }

        /// <summary>
        /// Gelen mesajlari yaziyor
        /// </summary>
        /// <param name="message"></param>
        private void WriteToLog(LogMessage message)
        {
            // Each call writes one LogMessage element inside the DATA root.
            messageSerilizer.Serialize(loggerWriter, message);
        }



        /// <summary>
        /// path parametresiyle gelen yere dosya olusturur, xml writer acar, writerı init eder
        /// elementleri doldurmaya baslar
        /// </summary>
        /// <param name="logPath"></param>
        public void Initilize(string logPath)
        {
            // The file is named by the timestamp, inside the logPath folder.
            filePath = Path.Combine(logPath, DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss") + ".xml");

            // The writer must exist before the thread starts, because the worker writes through
            // it.
            loggerWriter = XmlWriter.Create(filePath);

            loggerWriter.WriteStartDocument();
            loggerWriter.WriteStartElement("DATA");

            // Messages queued before this call stay in the queue and are written once the worker
            // starts; a second call throws, since a thread can start only once.
            loggerThread.Start();

        }

        #endregion

        private void Enqueue(LogMessage message)
        {
            if (message == null)
                return;

            lock (locker)
                logQueue.Enqueue(message);

            logWaiter.Set();// is thread loop and sleep

        }
    }
}
