using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace InterProcessCommunication
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class ExecutionService : IExecutionService
    {
        private const string c_serviceIdentifier = "ExecutionService";

        /// <summary>
        /// Shared by all session instances; it must be assigned before requests arrive, or each
        /// caller gets an empty result.
        /// </summary>
        public static IExecutionHandler ExecutionHandler;

        private static ServiceHost s_host;

        public ExecutionService()
        {

        }


        /// <summary>
        /// Repeated calls do nothing once the host is open; on failure s_host stays null so a later
        /// call can retry.
        /// </summary>
        public static bool Init()
        {
            if (s_host == null)
            {
                try
                {
                    s_host = new ServiceHost(typeof(ExecutionService), new Uri("net.pipe://localhost"));
                    s_host.AddServiceEndpoint(typeof(IExecutionService), new NetNamedPipeBinding(), c_serviceIdentifier);
                    s_host.Open();
                }
                catch
                {
                    s_host = null;
                    return false;
                }
            }

            return true;
        }


        public static bool UnInit()
        {
            if (s_host != null)
            {
                try
                {
                    s_host.Close();
                    s_host = null;
                }
                catch
                {
                    s_host = null;
                    return false;
                }
            }

            return true;
        }

        public void Execute(ulong transactionId, string command, string argument)
        {
            try
            {
                // The callback channel is the duplex link back to the client that sent this
                // request.
                var callback = OperationContext.Current.GetCallbackChannel<IExecutionFinishedCallback>();

                if (ExecutionHandler != null)
                {
                    ExecutionHandler.Execute(transactionId, command, argument, callback);
                }
                else if (callback !=null)
                {
                    // Answering with an empty string still lets a client waiting on this
                    // transaction id finish.
                    callback.ExecutionResultAvailable(transactionId, command, argument, "");
                }
            }
            catch
            {
            }
        }
    }
}
