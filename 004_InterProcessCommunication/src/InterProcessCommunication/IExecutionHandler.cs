/*
 * Server-side hook that runs a command and reports through the callback.
 */
namespace InterProcessCommunication
{
    public interface IExecutionHandler
    {
        void Execute(ulong transactionId, string command, string argument, IExecutionFinishedCallback callback);
    }
}
