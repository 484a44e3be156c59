/*
 * Keeps the components supplied by the container, gives each one the logger and the configuration
 * path, indexes them by name and connects every component to the publishers it subscribes to.
 * Fault reports go into a queue guarded by a lock, and a separate high-priority thread takes them
 * out one at a time. For each report that thread checks the module's status and asks the control
 * manager to stop it. Dispose puts a null marker in the queue, disposes the components, then wakes
 * the worker thread and waits for it to end.
 */
#region Using directives


using System;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using AUVCoreDomain;
using AUVModuleDomain;


#endregion

/*
 * Manages all modules
 * Handles fault reports of modules
 * Manages subsciriptions (connected with subscribers)
 */

namespace AUVModuleManager
{
    /// <summary>
    /// Shared creation policy means the container hands the same instance to every importer.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ModuleManager : AUVCoreModuleManager,IDisposable, IAUVModuleManager
    {
       
        [Import]
        private IAUVControlManager controlManager;

        /// <summary>
        /// The worker thread starts here, before the [Import] fields are set. Reports queued before
        /// composition ends would reach handlers that use logger and controlManager.
        /// </summary>
        public ModuleManager()
        {
            InitilizeControl();
        }

        [Import]
        private IAUVLogger logger;


        [ImportMany]
        private List<IAUVComponent> Modules;//all components that are part of Console
        /// <summary>
        /// Filled from Name() in InitilizeModules, so it stays null when the container supplied no
        /// Modules.
        /// </summary>
        private IDictionary<string, IAUVComponent> ModulesID;//all components that are part of Console
        private string configurationPath;
        /// <summary>
        /// Guards Errors, which ReportModule, Dispose and the worker thread all use.
        /// </summary>
        private object locker = new object();

        //ex: key:"pressure" , value: list (modules witch subcibes on pressure)
        private IDictionary<string, List<IAUVComponent>> ModuleSubscribers; 

        private Thread ControlThread;
        private EventWaitHandle errorWaiterHandler;
        /// <summary>
        /// A null entry is the stop marker: the worker returns when it dequeues one.
        /// </summary>
        private Queue<LogMessage> Errors;
        [Import]
        private CompositionContainer container;

        private void InitilizeModules()
        {

            if (Modules == null)
                return;

            LogData("Creating module dictionary");

            ModulesID = new Dictionary<string, IAUVComponent>();
            foreach (var au in Modules)
            {
                au.InitilizeLogger(logger);
                au.Initilize(configurationPath);
                // Dictionary.Add throws on a duplicate key, so two components with the same Name()
                // stop initialization here.
                ModulesID.Add(au.Name(),au);
            }
        }

        private void ManageSubscriptions()
        {
            LogData("Module subscription managment startred");
            ModuleSubscribers = new Dictionary<string, List<IAUVComponent>>();

            // Every module gets a list, even one with no subscribers, so the index in the next
            // loop always finds a list for a registered name.
            foreach(var mod in ModulesID)
                if (!ModuleSubscribers.ContainsKey(mod.Key))
                    ModuleSubscribers.Add(mod.Key, new List<IAUVComponent>());

            foreach(var au in ModulesID)
            {
                Dictionary<string, IAUVPublisher> sub = new Dictionary<string, IAUVPublisher>();
                foreach(string s in au.Value.GetSubscriptionList())
                {
                    // Unregistered names are skipped. For example, if A subscribes to "pressure"
                    // and "depth" and only "pressure" is registered, A gets one publisher and only
                    // ModuleSubscribers["pressure"] gains A.
                    if (ModulesID.ContainsKey(s))
                    {
                        // The as cast gives null when the module is not an IAUVPublisher, and that
                        // null is still added under the name.
                        sub.Add(s, ModulesID[s] as IAUVPublisher);
                        ModuleSubscribers[s].Add(au.Value);
                    }
 
                }
                au.Value.InitilizeSubscriprions(sub);

            }
        }

        #region IAUVModuleManager Members

        ///<summary>
        ///Initliaze modules
        ///</summary>
        public void Initilize(string config)
        {
            configurationPath = config;
            InitilizeModules();
            // Subscriptions are managed only if the container supplied at least one module.
            if (Modules != null && Modules.Count > 0)
                ManageSubscriptions();
            else
                LogData("!!!! No modules to manage !!!");
        }

        
        public void GlobalStart()
        {
        }

        public void GlobalStop()
        {
        }

        /// <summary>
        /// Disponse all IAVComponents for example if they are IDisposeable
        /// </summary>
        public void Dispose()
        {
            // Reports queued before the marker are still handled first. Reports queued after it
            // are never handled.
            lock (locker)
                Errors.Enqueue(null);
           
            logger.LogData("ModuleManager", DateTime.Now, "Disposing Modules");
            if (Modules != null)
            {
                foreach (IAUVComponent m in Modules)
                {
                    try
                    {
                        IDisposable disposable = m as IDisposable;
                        if (disposable != null)
                            disposable.Dispose();
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("ModuleManager", DateTime.Now, m.Name(), "MODULE DISPOSING ERROR:" + ex.Message);
                    }
                }
            }
            // Set wakes the worker if it is waiting, so it reaches the marker. Join blocks until
            // it returns, and only then is the handle closed.
            errorWaiterHandler.Set();
            ControlThread.Join();
            errorWaiterHandler.Close();
            logger.LogData("ModuleManager", DateTime.Now, "Disposing modlule manager");
        }


        

        #endregion


        ///<summary>
        ///Setup control elements
        ///</summary>
        /// 
        private void InitilizeControl()
        {
            Errors = new Queue<LogMessage>();
            errorWaiterHandler = new AutoResetEvent(false);
            ControlThread = new Thread(new ThreadStart(ControlMethod));
            ControlThread.Priority = ThreadPriority.Highest;
            ControlThread.Start();
        }


        private void ControlMethod()
        {
            while (true)
            {
                LogMessage task = null;
                lock (locker)
                {
                    // The report is taken under the lock but handled outside it, so ReportModule
                    // does not wait while a report is handled.
                    if (Errors.Count > 0)
                    {
                        task = Errors.Dequeue();
                        if (task == null)
                            return;
                    }
                }
                if (task != null)
                {
                    ErrorHandle(task);
                }
                else
                {
                    // The event is an AutoResetEvent, so a Set that happens between releasing the
                    // lock and this wait makes WaitOne return at once. The loop then checks the
                    // queue again.
                    errorWaiterHandler.WaitOne();
                }
            }
        }

        ///<summary>
        ///1.Check status of the reporting module
        ///2.Request stop of the module from the control manager
        ///</summary>
        private void ErrorHandle(LogMessage task)
        {
            try
            {
               // A TargetModule that is not a registered module name fails the check here too.
               ModulesID[task.TargetModule].Status();
             }
            catch(Exception )
            {
                LogData(task.TargetModule,"ERROR: status check");
            }

            // The stop request is sent whether or not the status check succeeded.
            LogData("ContolManager", "STOP module (" + task.TargetModule + ") request");
                controlManager.StopModule(task.TargetModule);
            
        }

        public void ReportModule(LogMessage message)
        {
            if (message == null) return;
            // The copy from ReturnCopy is queued, not the caller's object.
            LogMessage report = message.ReturnCopy();

            lock (locker)
                Errors.Enqueue(report);
            errorWaiterHandler.Set();
        }

        public void ImportModule(IAUVComponent module)
        {
        }

        
        #region converters

        private void LogData(string targetModule,string message)
        {
            // For example, target "Pump" and message "ERROR: status check" give the text "ERROR:
            // status checkTO: Pump".
            logger.LogData("ModuleManager", DateTime.Now, message+"TO: "+targetModule);
        }

        private void LogData(string message)
        {
            logger.LogData("ModuleManager", DateTime.Now, message);
        }

        #endregion


    }
}
