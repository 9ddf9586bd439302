/*
 * Callback contract the service uses to push results back; it is one-way, so the service does not
 * wait.
 */
using System.ServiceModel;

namespace InterProcessCommunication
{
    public interface IExecutionFinishedCallback
    {
        [OperationContract(IsOneWay = true)]
        void ExecutionResultAvailable(ulong transactionId, string command, string argument, string result);
    }
}
