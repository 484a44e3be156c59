/*
 * Runs a module that polls a publisher named ModuleThree for x, y and z values, turns each
 * complete triple into new X, Y and Z outputs, and answers data requests with the latest outputs.
 * Three threads share this state: RequestControl sends a request every 333 ms, UpdateData queues
 * incoming values and signals Work, and Work consumes one value from each input queue per pass.
 * RequestData queues the caller and wakes OutputControl, which replies through the caller's
 * UpdateData. Initilize must run before Start, RequestData or Stop, and Stop or Dispose ends the
 * threads with a -100 sentinel on each input queue and a null output request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AUVModuleDomain;
using System.Reflection;
using System.Threading;

namespace SampleModuleOne
{
    public class SampleModule : IAUVModule, IAUVSubscriber, IAUVPublisher, IDisposable
    {
        #region Private Members

        //Thread and Control
        private Thread requestControlThread, workThread, outputThread;
        //set by Stop and Dispose, ends the request loop
        private volatile bool stopped;

        //Inputs of Module

        //X Input
        private Object lock_inX;
        /// <summary>
        /// Each input has its own lock, queue and AutoResetEvent; UpdateData enqueues under the
        /// lock and then sets the event, while Work peeks and dequeues under the same lock and
        /// waits on the events.
        /// </summary>
        private EventWaitHandle wh_inX;
        private Queue<double> inX;

        //Y Input
        private Object lock_inY;
        private EventWaitHandle wh_inY;
        private Queue<double> inY;

        //Z Input
        private  Object lock_inZ;
        private EventWaitHandle wh_inZ;
        private Queue<double> inZ;

        //Outputs of Modules
        private Object lock_X;
        /// <summary>
        /// Latest outputs, written only by Work and read by OutputControl, each guarded by its own
        /// lock.
        /// </summary>
        private double X;

        private Object lock_Y;
        private double Y;

        private Object lock_Z;
        private double Z;

        private IAUVLogger logger;
        /// <summary>
        /// Stays null until InitilizeSubscriprions finds a "ModuleThree" publisher; while null,
        /// RequestControl sends nothing.
        /// </summary>
        private IAUVPublisher moduleTheree;

        private Object outputLocker;
        /// <summary>
        /// Pending replies for RequestData callers; a null item tells OutputControl to return.
        /// </summary>
        private Queue<OutputItem> outputRequests;
        private EventWaitHandle wait_output;

        #endregion

        #region Constructor

        public SampleModule()
        {
            lock_inX = new Object();
            lock_inY = new Object();
            lock_inZ = new Object();

            wh_inX = new AutoResetEvent(false);
            wh_inY = new AutoResetEvent(false);
            wh_inZ = new AutoResetEvent(false);

            inX = new Queue<double>();
            inY = new Queue<double>();
            inZ = new Queue<double>();

            lock_X = new Object();
            lock_Y = new Object();
            lock_Z = new Object();

            requestControlThread = new Thread(new ThreadStart(RequestControl));
            workThread = new Thread(new ThreadStart(Work));
            outputThread = new Thread(new ThreadStart(OutputControl));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A non-empty target logs the message as data; an empty target is passed to LogError along
        /// with the message. The logger must already be set by InitilizeLogger.
        /// </summary>
        private void LogData(string target, string message)
        {

            if (target.Length > 0)
            {
                logger.LogData(Name(), DateTime.Now, message);
            }
            else
                logger.LogError(Name(), DateTime.Now, target, message);

        }

        private void RequestControl()
        {
            while (!stopped)
            {
                // The sleep comes before the check of moduleTheree, so the first request goes out
                // about 333 ms after Start, and Stop waits up to one sleep before this thread
                // ends.
                Thread.Sleep(333);

                if (moduleTheree != null)
                {
                    // Passes this module as the subscriber for the "x,y,z" request.
                    moduleTheree.RequestData("x,y,z", this);
                }
            }
        }

        private void Work()
        {
            // Fixed seeds make every run produce the same random sequence for a given input
            // stream.
            Random r1 = new Random(23);
            Random r2 = new Random(7);
            Random r3 = new Random(2011);
            lock (lock_X)
            {
                // Starting outputs before any input arrives: X in 0..199, Y in 50..249, Z in
                // 75..174, since the upper bound of Next is exclusive.
                X = r1.Next(0, 200);
            }
            lock (lock_Y)
            {
                Y = r2.Next(50, 250);
            }
            lock (lock_Z)
            {
                Z = r3.Next(75, 175);
            }

            // WaitAll returns only once all three events are set. AutoResetEvent stays set until a
            // wait consumes it, so values enqueued before the wait starts still wake this thread.
            WaitHandle[] waitForSignal = new WaitHandle[3];
            
            while (true)
            {
                // -1 marks "no value in this queue on this pass"; the values are only taken off
                // their queues and computed when all three were filled with non-negative values.
                double outX = -1;
                double outY = -1;
                double outZ = -1;
                
                lock (lock_inX)
                {
                    if (inX.Count > 0 && outX < 0)
                    {
                        outX = inX.Peek();
                    }
                }

                lock (lock_inY)
                {
                    if (inY.Count > 0 && outY < 0)
                    {
                        outY = inY.Peek();
                    }
                }

                lock (lock_inZ)
                {
                    if (inZ.Count > 0 && outZ < 0)
                    {
                        outZ = inZ.Peek();
                    }
                }

                // -100 is the shutdown sentinel that Stop and Dispose enqueue. It breaks the loop
                // as soon as it reaches the head of any one queue, even if the other queues are
                // empty. An input of -100 arriving through UpdateData ends the worker the same
                // way.
                if (outX == -100 || outY == -100 || outZ == -100)
                    break;

                if (outX >= 0 && outY >= 0 && outZ >= 0)
                {
                    // The values are dequeued only when all three are present, so x, y and z stay
                    // paired in arrival order.
                    lock (lock_inX) inX.Dequeue();
                    lock (lock_inY) inY.Dequeue();
                    lock (lock_inZ) inZ.Dequeue();
                    lock(lock_X)
                    {
                        // With outX = 500, NextDouble = 0.5 and Next(100, 200) = 150, X becomes
                        // 0.5 * 150 * 0.5 = 37.5. X is always below 199 * outX / 1000.
                        X = r1.NextDouble() * r1.Next(100, 200) * (outX / 1000);
                    }
                    lock(lock_Y)
                    {
                        Y = r2.NextDouble() * r2.Next(100, 300) * (outY / 1000);
                    }
                    lock(lock_Z)
                    {
                        Z = r3.NextDouble() * r3.Next(100, 200) * (outZ / 1000);
                    }
                }
                else  // block until new inputs come
                {
                    waitForSignal[0] = wh_inX;
                    waitForSignal[1] = wh_inY;
                    waitForSignal[2] = wh_inZ;
                    WaitHandle.WaitAll(waitForSignal);
                }
            }

            
        }

        void OutputControl()
        {
            while (true)
            {
                // The queue is checked under outputLocker, but the reply is built and sent outside
                // it, so a slow subscriber never blocks RequestData.
                OutputItem requrester = null;
                lock (outputLocker)
                {
                    if (outputRequests.Count > 0)
                    {
                        requrester = outputRequests.Dequeue();

                        // The null item comes from Stop or Dispose; any requests queued behind it
                        // are not answered.
                        if (requrester == null)
                            return;
                    }
                }

                if (requrester != null)
                {
                    Dictionary<string, string> outputData = new Dictionary<string, string>();
                    lock(lock_X)
                        outputData.Add("X", X.ToString());

                    lock (lock_Y)
                        outputData.Add("Y", Y.ToString());

                    lock (lock_Z)
                        outputData.Add("Z", Z.ToString());

                    // The reply holds the keys "X", "Y" and "Z" with the values formatted by
                    // double.ToString.
                    requrester.member.UpdateData(Name(), outputData);
                }
                else
                {
                    // Both RequestData and Stop set this event; a set that happens before the wait
                    // is kept by the AutoResetEvent, so no request is missed.
                    wait_output.WaitOne();
                }
            }
        }

        #endregion

        #region IAUVModule Members

        /// <summary>
        /// The output queue, its lock and its event are created here rather than in the
        /// constructor, so RequestData, Start and Stop fail until this has run; config is not read.
        /// </summary>
        public void Initilize(string config)
        {
            outputLocker = new Object();
            outputRequests = new Queue<OutputItem>();
            wait_output = new AutoResetEvent(false);
        }

        public string Status()
        {
            return DateTime.Now.ToString();
        }

        public void Kill()
        {
            ;
        }

        public void InitilizeLogger(IAUVLogger logger)
        {
            this.logger = logger;
        }

        public IList<string> GetSubscriptionList()
        {
            List<string> providingData = new List<string>();
            
            // This is the only publisher this module asks for; InitilizeSubscriprions looks for
            // the same key.
            providingData.Add("ModuleThree");

            return providingData;
        }

        public void InitilizeSubscriprions(IDictionary<string, IAUVPublisher> publishers)
        {
            // A null dictionary, or one without "ModuleThree", leaves moduleTheree null, and the
            // module then never requests data.
            if (publishers == null)
                return;

            if (publishers.ContainsKey("ModuleThree"))
            {
                moduleTheree = publishers["ModuleThree"];
            }

        }

        #endregion

        #region IAUVModule Members


        public string Name()
        {
            return "ModuleOne";
        }

        #endregion

        #region IAUVSubscriber Members

        public void UpdateData(string componentID, IDictionary<string, string> data)
        {
            // Keys are matched case-insensitively through ToLower, and keys other than x, y and z
            // are ignored. Double.Parse throws on text that is not a number, so entries after a
            // bad value are not queued.
            foreach (KeyValuePair<string, string> item in data)
            {
                if (item.Key.ToLower() == "x")
                {
                    lock (lock_inX)
                    {
                        inX.Enqueue(Double.Parse(item.Value));
                    }
                    wh_inX.Set();
                }

                if (item.Key.ToLower() == "y")
                {
                    lock (lock_inY)
                    {
                        inY.Enqueue(Double.Parse(item.Value));
                    }
                    wh_inY.Set();
                }

                if (item.Key.ToLower() == "z")
                {
                    lock (lock_inZ)
                    {
                        inZ.Enqueue(Double.Parse(item.Value));
                    }
                    wh_inZ.Set();
                }
            }
        }

        #endregion

        #region IAUVModule Members


        /// <summary>
        /// All three threads are created in the constructor and can each be started only once, so a
        /// second Start throws.
        /// </summary>
        public void Start()
        {
            requestControlThread.Start();
            workThread.Start();
            outputThread.Start();
        }

        public void Stop()
        {
            // The sentinels are enqueued behind any pending inputs, so Work can still process
            // complete triples ahead of them before it breaks.
            lock(lock_inX)
            {
                inX.Enqueue(-100);
            }

            lock(lock_inY)
            {
                inY.Enqueue(-100);
            }

            lock(lock_inZ)
            {
                inZ.Enqueue(-100);
            }

            wh_inX.Set();
            wh_inY.Set();
            wh_inZ.Set();
            
            // Setting stopped ends the request loop. The null request ends OutputControl. The
            // joins then wait for all three threads; Join throws on a thread that was never
            // started, so Stop needs Start first.
            stopped = true;
            lock (outputLocker)
                outputRequests.Enqueue(null);
            wait_output.Set();
            outputThread.Join();
            requestControlThread.Join();
            workThread.Join();
        }

        public void Pause()
        {
            ;
        }

        #endregion

        #region IAUVPublisher Members

        public void AddSubscriber(string ID, IAUVSubscriber subscriber)
        {
        }

        public void RemoveSubscriber(string ID)
        {
        }

        /// <summary>
        /// Returns null; subscribers get data through RequestData instead.
        /// </summary>
        public IDictionary<string, string> GetData()
        {
            return null;
        }

        public void RequestData(string request, IAUVSubscriber subscriber)
        {

            // The query text is stored with the subscriber, and OutputControl later replies to
            // that subscriber with all three outputs.
            lock (outputLocker)
            {
                outputRequests.Enqueue(new OutputItem(subscriber, request));
            }

            wait_output.Set();
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so it never touches the threads or queues.
        /// </summary>
        ~SampleModule()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Skips the shutdown before Start and once the worker has already ended, for example
                // after Stop.
                if ((workThread.ThreadState & (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Unstarted)) == 0)
                {
                    // Runs the same shutdown sequence as Stop: sentinels on the inputs, then
                    // stopped, then the null output request, then the joins.
                    lock(lock_inX)
                    {
                        inX.Enqueue(-100);
                    }

                    lock(lock_inY)
                    {
                        inY.Enqueue(-100);
                    }

                    lock(lock_inZ)
                    {
                        inZ.Enqueue(-100);
                    }

                    wh_inX.Set();
                    wh_inY.Set();
                    wh_inZ.Set();
                    
                    stopped = true;
                    lock (outputLocker)
                        outputRequests.Enqueue(null);
                    wait_output.Set();
                    outputThread.Join();
                    requestControlThread.Join();
                    workThread.Join();
                }
            }
        }

        #endregion

        /// <summary>
        /// Pairs a requesting subscriber with its query text until OutputControl answers it.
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
