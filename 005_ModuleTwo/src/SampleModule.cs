using System;
using System.Collections.Generic;
using System.Linq;
using AUVModuleDomain;
using System.Threading;

namespace ModuleTwo
{
    /// <summary>
    /// A Sample IAUVModule to test the system
    /// This module implements a the IAUVPublisher interface so other
    /// modules can be subscribed to it
    /// </summary>
    public class SampleModule : IAUVModule, IAUVPublisher, IDisposable
    {
        /// <summary>
        /// The thread is runs in constantly to 'do work'
        /// </summary>
        private Thread workThread;
        private Thread outputThread;
        //set by Stop and Dispose, ends the work loop
        private volatile bool stopped;

        /// <summary>
        /// these are sample items to output
        /// </summary>
        private object lock_X;
        private double X;
        private object lock_Y;
        private double Y;
        private object lock_Z;
        private double Z;

        /// <summary>
        /// The logger supplied via initilize logger
        /// </summary>
        private IAUVLogger logger;

        /// <summary>
        /// Constructor for class
        /// </summary>
        public SampleModule()
        {
            lock_X = new object();
            lock_Y = new object();
            lock_Z = new object();

            // The threads are only created here. Start starts them, and a Thread can be started
            // only once.
            workThread = new Thread(Work);
            outputThread = new Thread(OutputControl);
        }

        /// <summary>
        /// Logs data using the logger instaniated
        /// </summary>
        /// <param name="target">The target of this log</param>
        /// <param name="message">The message being logged</param>
        private void LogData(string target, string message)
        {
            if (target.Length > 0)
            {
                logger.LogData(Name(), DateTime.Now, message);
            }
            else
                logger.LogError(Name(), DateTime.Now, target, message);

        }

        /// <summary>
        /// A bogus function that does some work. It generates data
        /// that other modules will request
        /// </summary>
        private void Work()
        {
            // Fixed seeds give the same value sequence on every run. Next(min, max) excludes max,
            // so X is 0-199, Y is 50-249 and Z is 75-174.
            Random rX = new Random(23);
            Random rY = new Random(7);
            Random rZ = new Random(2011);
            // Sets the values once before the first sleep, so requests answered during the first
            // 222 ms do not get the default 0.
            lock (lock_X) X = rX.Next(0, 200);
            lock (lock_Y) Y = rY.Next(50, 250);
            lock (lock_Z) Z = rZ.Next(75, 175);

            while (!stopped)
            {
                Thread.Sleep(222);

                lock (lock_X) X = rX.Next(0, 200);
                lock (lock_Y) Y = rY.Next(50, 250);
                lock (lock_Z) Z = rZ.Next(75, 175);
            }
        }

        /// <summary>
        /// Answers queued data requests by sending the current
        /// values to the requesting subscriber. Waits while
        /// no requests are queued
        /// </summary>
        private void OutputControl()
        {
            while (true)
            {
                OutputItem output = null;

                lock (outputLocker)
                {
                    // The lock is held only while taking one request, so subscriber callbacks
                    // below never block RequestData.
                    if (outputRequests.Count > 0)
                    {
                        output = outputRequests.Dequeue();
                        // A null entry in the queue ends the output thread. This return is the
                        // only way out of its loop.
                        if (output == null) return;
                    }
                }

                if (output != null)
                {
                    Dictionary<string, string> list = new Dictionary<string, string>();

                    // Each value is locked on its own, so the three values sent may come from
                    // different refresh rounds of Work.
                    lock (lock_X) list.Add("X", X.ToString());
                    lock (lock_Y) list.Add("Y", Y.ToString());
                    lock (lock_Z) list.Add("Z", Z.ToString());

                    // The request text is never read. All three values are always sent, in a new
                    // dictionary for each request.
                    output.member.UpdateData(Name(), list);
                }
                else
                {
                    // AutoResetEvent keeps a Set that arrives while this thread is busy, so a
                    // request queued between the empty check and this wait is not missed. One
                    // signal for several requests is enough because the loop empties the queue
                    // before waiting again.
                    wait_output.WaitOne();
                }
            }
        }

        #region ModuleImplemetation
        object outputLocker;
        Queue<OutputItem> outputRequests;
        EventWaitHandle wait_output;

        /// <summary>
        /// Initializes the class. Normally not required because the constructor has no
        /// parameters, but IAUVModule requrires it
        /// </summary>
        /// <param name="config"></param>
        public void Initilize(string config)
        {
            // These are created here, not in the constructor, so Initilize must run before Start
            // or RequestData. Locking on a null outputLocker throws ArgumentNullException.
            outputLocker = new object();
            outputRequests = new Queue<OutputItem>();
            wait_output = new AutoResetEvent(false);
        }

        /// <summary>
        /// Returns status of hte vehicle
        /// used for debugging this system
        /// </summary>
        /// <returns></returns>
        public string Status()
        {
            return DateTime.Now.ToString();
        }

        /// <summary>
        /// Shutsdown the vehicle. Does nothing in this scenario
        /// </summary>
        public void Kill()
        {
        }

        /// <summary>
        /// Method used by the hand to give a IAUVLogger to this module
        /// </summary>
        /// <param name="logger"></param>
        public void InitilizeLogger(IAUVLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// This modules does not subsribe to any other modules
        /// </summary>
        /// <returns></returns>
        public IList<string> GetSubscriptionList()
        {
            List<string> subscriptions = new List<string>();
            return subscriptions; //no subscriptions
        }

        /// <summary>
        /// This method is not used, but required by the inferface IAUVModule
        /// </summary>
        /// <param name="publishers"></param>
        public void InitilizeSubscriprions(IDictionary<string, IAUVPublisher> publishers)
        {
            //Sample doesn't subscribe to anything
        }

        public string Name()
        {
            return "ModuleTwo";
        }
        #endregion

        #region Publisher Implementation
        /// <summary>
        /// This method starts the alogirhtm used by this IAUVModule
        /// </summary>
        public void Start()
        {
            workThread.Start();
            outputThread.Start();
        }

        /// <summary>
        /// This method stops the algorithm threads and waits for them to finish
        /// </summary>
        public void Stop()
        {
            stopped = true;
            lock (outputLocker)
                outputRequests.Enqueue(null);
            wait_output.Set();
            outputThread.Join();
            workThread.Join();
        }

        /// <summary>
        /// Does nothing in this scenario
        /// </summary>
        public void Pause()
        {
        }

        /// <summary>
        /// Not used by this module; data is sent on request
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="subscriber"></param>
        public void AddSubscriber(string ID, IAUVSubscriber subscriber)
        {
        }
        /// <summary>
        /// Not used by this module; data is sent on request
        /// </summary>
        /// <param name="ID"></param>
        public void RemoveSubscriber(string ID)
        {
        }

        public IDictionary<string, string> GetData()
        {
            // Returns null because data is only handed out through RequestData.
            return null;
        }

        public void RequestData(string request, IAUVSubscriber subscriber)
        {
            lock (outputLocker)
            {
                outputRequests.Enqueue(new OutputItem(subscriber, request));
            }

            // Set comes after the enqueue and outside the lock, so the woken thread finds the
            // item.
            wait_output.Set();
        }
        #endregion

        #region GarbageCollector
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        ~SampleModule()
        {
            // The finalizer passes false, so the threads are not touched from it.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if ((workThread.ThreadState & (ThreadState.Stopped | ThreadState.Unstarted)) == 0)
                {
                    stopped = true;
                    lock (outputLocker)
                        outputRequests.Enqueue(null);
                    wait_output.Set();
                    outputThread.Join();
                    workThread.Join();
                }
            }
        }

        /// <summary>
        /// Pairs the requesting subscriber with its request text until the output thread answers.
        /// </summary>
        private class OutputItem
        {
            public IAUVSubscriber member { get; private set; }
            public string querry { get; private set; }

            public OutputItem(IAUVSubscriber member, string querry)
            {
                this.member = member;
                this.querry = querry;
            }
        }
        #endregion
    }
}
