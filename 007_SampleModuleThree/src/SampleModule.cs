/*
 * Runs a module that combines values from two publishers and serves the result. A request thread
 * asks ModuleOne and ModuleTwo for x, y and z about every 333 ms, and their replies arrive through
 * UpdateData, where they are queued per source. A work thread takes one reply from each queue,
 * mixes the pair with seeded random factors and stores X, Y and Z under separate locks. An output
 * thread answers RequestData calls by sending those three values to the subscriber that asked.
 * Initilize must run before Start, and Stop ends all three threads by queueing stop markers and
 * then joining them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AUVModuleDomain;
using System.Threading;
using System.Runtime.CompilerServices;

namespace SampleModuleThree
{
    public class SampleModule : IAUVModule, IAUVSubscriber, IAUVPublisher, IDisposable
    {
        /// <summary>
        /// Created in the constructor and started together in Start; Stop and Dispose join all
        /// three, so each loop needs its own exit signal.
        /// </summary>
        Thread requestControlThread;
        Thread workThread;
        Thread outputThread;
        //set by Stop and Dispose, ends the request loop
        volatile bool stopped;

        //internal work queue
        object lock_inOne;
        /// <summary>
        /// Auto-reset event set by UpdateData after each ModuleOne reply; the work thread waits on
        /// it together with wh_inTwo.
        /// </summary>
        EventWaitHandle wh_inOne;
        /// <summary>
        /// Replies from ModuleOne. Only Work dequeues, so an item it peeks is still the head when
        /// it later dequeues it.
        /// </summary>
        Queue<WorkItem> inOne;
        object lock_inTwo;
        EventWaitHandle wh_inTwo;
        Queue<WorkItem> inTwo;

        /// <summary>
        /// Each shared value has its own lock, taken by Work when writing and by OutputControl when
        /// reading.
        /// </summary>
        object lock_X, lock_Y, lock_Z;
        double X, Y, Z;

        IAUVLogger logger;
        /// <summary>
        /// Null until InitilizeSubscriprions finds a publisher under that name; while null,
        /// RequestControl logs an error each pass instead of requesting.
        /// </summary>
        IAUVPublisher moduleTwo;
        IAUVPublisher moduleOne;

        /// <summary>
        /// One set of x, y, z values from a reply; an X of -100 also serves as the stop marker.
        /// </summary>
        class WorkItem
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }

        /// <summary>
        /// Sets up the input queues, locks and threads but not the output queue, which Initilize
        /// creates; no thread is started here.
        /// </summary>
        public SampleModule()
        {
            //initialize locks
            lock_inOne = new object();
            lock_inTwo = new object();

            //initilize event wake up handlers
            wh_inOne = new AutoResetEvent(false);
            wh_inTwo = new AutoResetEvent(false);

            //initialize queue
            inOne = new Queue<WorkItem>();
            inTwo = new Queue<WorkItem>();

            //initialzie locks
            lock_X = new object();
            lock_Y = new object();
            lock_Z = new object();

            //initialize threads
            requestControlThread = new Thread(RequestControl);
            workThread = new Thread(Work);
            outputThread = new Thread(OutputControl);
        }

        //logs message
        void LogData(string target, string message)
        {
            // An empty target logs an ordinary message; any other target is passed as the source
            // of an error.
            if (target.Length == 0)
                logger.LogData(Name(), DateTime.Now, message);
            else
                logger.LogError(Name(), DateTime.Now, target, message);
        }

        //thread requests data from modules one and two
        void RequestControl()
        {
            // Checked once per pass, so after Stop sets the flag the loop can still finish its
            // sleep and send one more round of requests before ending.
            while (!stopped)
            {
                //request every 333 ms, makes it slower and makes need for locks lower
                Thread.Sleep(333);

                //request data from moduleTwo, if it exists
                if (moduleTwo != null)
                    moduleTwo.RequestData("x,y,z", this);
                else
                    LogData("ModuleTwo", "No module");

                //request data from moduleOne if it exists
                if (moduleOne != null)
                    moduleOne.RequestData("x,y,z", this);
                else
                    LogData("ModuleOne", "No module");
            }
        }

        //thread that does work
        void Work()
        {
            // Fixed seeds give the same sequence of factors on every run. Next(a, b) returns a to
            // b-1, so the starting X is 0 to 199, Y is 50 to 249 and Z is 75 to 174.
            Random rX = new Random(23);
            Random rY = new Random(7);
            Random rZ = new Random(2011);
            // Sets the values once before the loop, so requests answered before the first pass
            // do not get the default 0.
            lock (lock_X) X = rX.Next(0, 200);
            lock (lock_Y) Y = rY.Next(50, 250);
            lock (lock_Z) Z = rZ.Next(75, 175);

            //do work, multiplying the numbers recieved by some random number
            while (true)
            {
                // Each stays null when its queue is empty; a pass only does work when both hold an
                // item.
                WorkItem wout = null;
                WorkItem win = null;

                lock (lock_inOne)
                {
                    if (inOne.Count > 0)
                    {
                        wout = inOne.Peek();
                    }
                }

                lock (lock_inTwo)
                {
                    if (inTwo.Count > 0)
                    {
                        win = inTwo.Peek();
                    }
                }

                // Replies are only taken off the queues in pairs, so the stop marker (-100 in X) is
                // only seen when both queues hold an item, which is why Stop and Dispose enqueue it
                // on both sides.
                if (wout != null && win != null)
                {
                    lock (lock_inOne) inOne.Dequeue();
                    lock (lock_inTwo) inTwo.Dequeue();
                    // Both items are removed before returning, and a marker paired with a normal
                    // reply also ends the thread.
                    if (wout.X == -100 || win.X == -100)
                        return;
                }

                if (wout != null && win != null)
                {
                    lock (lock_X)
                    {
                        // Example: a wout.X of 100, a factor of 150 and a win.X of 500 give 100 *
                        // 150 * 0.5 = 7500. The win value is scaled by 1/1000, and the factor is
                        // 100 to 199.
                        X = wout.X * rX.Next(100, 200) * (win.X / 1000.0);
                    }
                    lock (lock_Y)
                    {
                        Y = wout.Y * rY.Next(100, 200) * (win.Y / 1000.0);
                    }
                    lock (lock_Z)
                    {
                        Z = wout.Z * rZ.Next(100, 200) * (win.Z / 1000.0);
                    }
                }
                else
                {
                    //wait for new input
                    WaitHandle[] wait = new WaitHandle[2];
                    wait[0] = this.wh_inOne;
                    wait[1] = this.wh_inTwo;
                    // Blocks until both events have been set since they were last consumed, that
                    // is, until both sources have sent something; both events reset when this
                    // returns.
                    WaitHandle.WaitAll(wait);
                }
            }
        }

        //respond to data requests
        void OutputControl()
        {
            while (true)
            {
                OutputItem item = null;
                // The output queue and its lock come from Initilize, so this thread relies on
                // Initilize having run before Start.
                lock (outputLocker)
                {
                    if (outputRequests.Count > 0)
                    {
                        item = outputRequests.Dequeue();

                        // A null entry is the stop marker queued by Stop and Dispose; requests
                        // queued before it are answered first.
                        if (item == null)
                            return;
                    }
                }

                if (item != null)
                {
                    //create dictionary
                    Dictionary<string, string> req = new Dictionary<string, string>();

                    //get data
                    lock (lock_X)
                    {
                        // Each value is read under its own lock, so one reply can mix values from
                        // two different work passes.
                        req.Add("X", X.ToString());
                    }
                    lock (lock_Y)
                    {
                        req.Add("Y", Y.ToString());
                    }
                    lock (lock_Z)
                    {
                        req.Add("Z", Z.ToString());
                    }

                    //send data
                    item.member.UpdateData(this.Name(), req);
                }
                else
                {
                    // Reached only when the queue is empty; the loop drains every queued request
                    // before waiting again, so several requests may share one signal.
                    wait_output.WaitOne();
                }
            }
        }

        #region IAUVModule Members

        object outputLocker;
        Queue<OutputItem> outputRequests;
        EventWaitHandle wait_output;

        /// <summary>
        /// Creates the output queue, its lock and its event; this must happen before Start,
        /// RequestData or Stop, because all three use them.
        /// </summary>
        public void Initilize(string config)
        {
            //initialize outputrequests
            outputLocker = new object();
            outputRequests = new Queue<OutputItem>();
            wait_output = new AutoResetEvent(false);
        }

        /// <summary>
        /// Reports only the current local time as text.
        /// </summary>
        public string Status()
        {
            return DateTime.Now.ToString();
        }

        public void Kill()
        {
        }

        #endregion

        #region IAUVSubscriber Members

        public void InitilizeLogger(IAUVLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// These names match the keys InitilizeSubscriprions looks up and the component IDs
        /// UpdateData accepts.
        /// </summary>
        public IList<string> GetSubscriptionList()
        {
            List<string> req = new List<string>();
            req.Add("ModuleOne");
            req.Add("ModuleTwo");
            return req;
        }

        /// <summary>
        /// A null dictionary or a missing name leaves that module null, which RequestControl then
        /// logs on each pass.
        /// </summary>
        public void InitilizeSubscriprions(IDictionary<string, IAUVPublisher> publishers)
        {
            //initialize subscriptions
            if (publishers != null)
            {
                if (publishers.ContainsKey("ModuleOne"))
                {
                    this.moduleOne = publishers["ModuleOne"];
                    LogData("", "Module One added");
                }
                if (publishers.ContainsKey("ModuleTwo"))
                {
                    this.moduleTwo = publishers["ModuleTwo"];
                    LogData("", "Module Two added");
                }
            }
        }

        /// <summary>
        /// Used as the sender ID in log entries and in replies to subscribers.
        /// </summary>
        public string Name()
        {
            return "ModuleThree";
        }

        /// <summary>
        /// Keys are matched ignoring case, and a missing key leaves 0. Double.Parse uses the
        /// current culture and throws on text that is not a number. Replies from any component
        /// other than ModuleOne or ModuleTwo are parsed and then dropped. Example:
        /// {"X":"2","y":"3"} from ModuleTwo queues X 2, Y 3, Z 0 on inTwo.
        /// </summary>
        public void UpdateData(string componentID, IDictionary<string, string> data)
        {
            //get data
            double X = 0;
            double Y = 0;
            double Z = 0;

            foreach (var v in data)
            {
                if (v.Key.ToLower() == "x")
                {
                    X = Double.Parse(v.Value);
                }

                if (v.Key.ToLower() == "y")
                {
                    Y = Double.Parse(v.Value);
                }

                if (v.Key.ToLower() == "z")
                {
                    Z = Double.Parse(v.Value);
                }
            }

            if (componentID == "ModuleOne")
            {
                lock (lock_inOne)
                {
                    inOne.Enqueue(new WorkItem { X = X, Y = Y, Z = Z });
                }

                //wake up thread
                this.wh_inOne.Set();
            }

            if (componentID == "ModuleTwo")
            {
                lock (lock_inTwo)
                {
                    inTwo.Enqueue(new WorkItem { X = X, Y = Y, Z = Z });
                }

                //wake up thread
                this.wh_inTwo.Set();
            }
        }

        #endregion

        #region IAUVComponent Members

        /// <summary>
        /// A thread can be started only once, so Start works once per instance; Initilize must have
        /// run first for the output thread.
        /// </summary>
        public void Start()
        {
            this.requestControlThread.Start();
            this.workThread.Start();
            this.outputThread.Start();
        }

        /// <summary>
        /// Queues a -100 marker on both input queues and wakes the work thread, sets the request
        /// loop flag and queues a null for the output thread. It then joins all three threads, so
        /// it blocks until they have finished.
        /// </summary>
        public void Stop()
        {
            lock (lock_inOne) { inOne.Enqueue(new WorkItem { X = -100, Y = -100, Z = -100 }); }
            lock (lock_inTwo) { inTwo.Enqueue(new WorkItem { X = -100, Y = -100, Z = -100 }); }
            wh_inOne.Set();
            wh_inTwo.Set();
            stopped = true;
            lock (outputLocker)
                outputRequests.Enqueue(null);
            wait_output.Set();
            this.outputThread.Join();
            this.requestControlThread.Join();
            this.workThread.Join();
        }

        public void Pause()
        {
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SampleModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// Does the same shutdown as Stop, but only when the work thread has started and not yet
        /// finished, so a module that is already stopped or was never started is left as is. Called
        /// from the finalizer with false, it does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // ThreadState is a set of flags; the test is true when neither the Stopped bit nor
                // the Unstarted bit is present.
                if ((workThread.ThreadState & (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Unstarted)) == 0)
                {

                    lock (lock_inOne) { inOne.Enqueue(new WorkItem { X = -100, Y = -100, Z = -100 }); }
                    lock (lock_inTwo) { inTwo.Enqueue(new WorkItem { X = -100, Y = -100, Z = -100 }); }
                    wh_inOne.Set();
                    wh_inTwo.Set();
                    stopped = true;
                    lock (outputLocker)
                        outputRequests.Enqueue(null);
                    wait_output.Set();
                    this.outputThread.Join();
                    this.requestControlThread.Join();
                    this.workThread.Join();
                }
            }
        }

        #endregion

        public void AddSubscriber(string ID, IAUVSubscriber subscriber)
        {
            return;
        }

        public void RemoveSubscriber(string ID)
        {
        }

        public IDictionary<string, string> GetData()
        {
            return null;
        }

        /// <summary>
        /// Only queues the subscriber and wakes the output thread; the reply is sent later, on that
        /// thread, through the subscriber's UpdateData.
        /// </summary>
        public void RequestData(string request, IAUVSubscriber subscriber)
        {
            lock (outputLocker)
            {
                outputRequests.Enqueue(new OutputItem(subscriber, request));
            }

            //wake up thread
            wait_output.Set();
        }

        /// <summary>
        /// Pairs a waiting subscriber with the request text it sent.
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
    }
}
