/*
 * Client side of the execution service. It lazily opens a duplex named-pipe channel, tags each
 * command with an increasing transaction id, and receives results through its own
 * ExecutionResultAvailable. Results are cached by id so ExecuteAndWaitForResult can poll for its
 * own answer, and each result is also forwarded to the callback given to the constructor. After a
 * send error the channel is dropped and reopened on the next Execute.
 */
using System;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections.Generic;


namespace InterProcessCommunication
{
    public class ExecutionServiceClient : IExecutionFinishedCallback
    {
        private const string c_serviceIdentifier = "ExecutionService";
        /// <summary>
        /// Keyed by transaction id; the dictionary also serves as the lock guarding
        /// m_transactionId.
        /// </summary>
        private SortedDictionary<ulong, string> m_resultCache = new SortedDictionary<ulong, string>();

        private IExecutionFinishedCallback m_callback;
        private IExecutionService m_executionService;
        private ulong m_transactionId;

        public ExecutionServiceClient(IExecutionFinishedCallback callback)
        {
            m_callback = callback;
        }


        private bool Init()
        {
            if (m_executionService == null)
            {
                try
                {
                    // InstanceContext(this) makes this object the receiver of the service's
                    // callbacks.
                    var channelFactory = new DuplexChannelFactory<IExecutionService>(new InstanceContext(this), new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/" + c_serviceIdentifier));
                    m_executionService = channelFactory.CreateChannel();

                    if (m_executionService != null)
                    {
                        m_transactionId = 0;
                        // Connect uses id 0, and ExecutionResultAvailable ignores id 0, so its
                        // reply is neither cached nor forwarded; the first user command gets id 1.
                        m_executionService.Execute(m_transactionId++, "Connect", "");
                    }
                }
                catch
                {
                    m_executionService = null;
                    return false;
                }
            }

            return true;
        }


        private bool UnInit()
        {
            // Drops only the reference; the next Execute calls Init again, which resets ids so
            // they restart at 1.
            m_executionService = null;
            return true;
        }


        public bool Execute(string command, string argument, out ulong transactionId)
        {
            // ulong.MaxValue is the id reported when the command could not be sent.
            transactionId = ulong.MaxValue;

            if (m_executionService == null && !Init())
            {
                return false;
            }

            lock (m_resultCache)
            {
                // Ids are taken under the lock so concurrent callers get distinct ids.
                transactionId = m_transactionId++;
            }

            try
            {
                m_executionService.Execute(transactionId, command, argument);
            }
            catch
            {
                UnInit();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Polls the cache about once per millisecond and removes the entry it finds. On timeout,
        /// result is null, because each missed TryGetValue sets it to null; on a send failure it
        /// stays empty.
        /// </summary>
        public bool ExecuteAndWaitForResult(string command, string argument, TimeSpan timeout, out string result)
        {
            result = "";
            ulong transactionId;

            if (!Execute(command, argument, out transactionId))
            {
                return false;
            }

            var start = DateTime.Now;

            do
            {
                lock (m_resultCache)
                {
                    if (m_resultCache.TryGetValue(transactionId, out result))
                    {
                        m_resultCache.Remove(transactionId);
                        return true;
                    }
                }

                if (DateTime.Now - start > timeout)
                {
                    return false;
                }

                Thread.Sleep(1);
            }
            while (true);
        }

        public void ExecutionResultAvailable(ulong transactionId, string command, string argument, string result)
        {
            // Id 0 is the Connect reply and is discarded.
            if (transactionId > 0)
            {
                lock (m_resultCache)
                {
                    m_resultCache[transactionId] = result;

                    // Beyond 100 entries, the smallest ids, which are the oldest in the sorted
                    // order, are removed until 50 remain: 101 entries lose 51. A waiter whose
                    // entry is removed times out.
                    if (m_resultCache.Count > 100)
                    {
                        foreach (var key in new List<ulong>(m_resultCache.Keys))
                        {
                            m_resultCache.Remove(key);

                            if (m_resultCache.Count <= 50)
                            {
                                break;
                            }
                        }
                    }
                }

                try
                {
                    // Runs outside the lock, and any exception is ignored, including the one
                    // raised when no callback was given.
                    m_callback.ExecutionResultAvailable(transactionId, command, argument, result);
                }
                catch
                {
                }
            }
        }
    }
}
