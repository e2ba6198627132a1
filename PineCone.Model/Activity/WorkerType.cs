/*
 * Selects which pass ActivityWorkerBase.Work runs on each call.
 */
namespace PineCone.Model.Activity
{
    public enum WorkerType
    {
        SyncRun,
        AsycOutGoing,
        AsyncIncommingPoll
    }
}
