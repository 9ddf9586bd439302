/*
 * Duplex contract requiring a session, in which clients send one-way commands tagged with
 * transaction ids and results return through IExecutionFinishedCallback.
 */
using System.ServiceModel;

namespace InterProcessCommunication
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IExecutionFinishedCallback))]
    public interface IExecutionService
    {
        [OperationContract(IsOneWay=true)]
        void Execute(ulong transactionId, string command, string argument);
    }
}
