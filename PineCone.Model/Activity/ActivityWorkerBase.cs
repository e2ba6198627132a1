/*
 * Base for activity workers. A subclass overrides one hook, and each call to Work runs a single
 * pass chosen by the worker type. InitializeActivityWorkerBase must run first, because Work reads
 * the provider, worker type and host name it stores. The SyncRun and AsycOutGoing passes pull a
 * scheduled activity for the host from the provider, while the poll pass asks the subclass for a
 * result instead. Results go back to the provider through CompleteActivity or FailActivity.
 */
namespace PineCone.Model.Activity
{
    public abstract class ActivityWorkerBase
    {
        protected IWorkflowProvider _wfProvider;
        protected WorkerType _workerType;
        protected string _hostName;
        

        public void InitializeActivityWorkerBase(IWorkflowProvider wfProvider, WorkerType workerType, string hostName)
        {
            _wfProvider = wfProvider;
            _workerType = workerType;
            _hostName = hostName;
        }

        /// <summary>
        /// Receives a scheduled activity in the AsycOutGoing pass; Work reports no result for it.
        /// </summary>
        protected virtual void AsycOutGoing(ActivityInstance instance)
        {
        }

        /// <summary>
        /// The default returns the instance unchanged, so Work reports whatever status the instance
        /// already carries.
        /// </summary>
        protected virtual ActivityInstance SyncRun(ActivityInstance instance)
        {
            return instance;
        }

        /// <summary>
        /// Override to collect results from outside. The default returns null: nothing to report.
        /// </summary>
        protected virtual ActivityInstance AsyncIncommingPoll()
        {
            return null;
        }


        public void Work()
        {

            switch (_workerType)
            {
                case WorkerType.SyncRun:
                    var  scheduledActivity = _wfProvider.GetScheduledActivity(_hostName);
                    if (scheduledActivity != null)
                    {
                        var instance = SyncRun(scheduledActivity);
                        // Only SUCCESS and FAIL are reported; any other status, such as TIMEOUT,
                        // makes no provider call.
                        if (instance.Status == TaskStatus.SUCCESS) _wfProvider.CompleteActivity(instance);
                        if (instance.Status == TaskStatus.FAIL) _wfProvider.FailActivity(instance);
                    }

                    break;
                case WorkerType.AsycOutGoing:
                    var outgoingActivity = _wfProvider.GetScheduledActivity(_hostName);
                    if (outgoingActivity != null)
                    {
                       AsycOutGoing(outgoingActivity);
                    }
                    break;
                case WorkerType.AsyncIncommingPoll:
                    //DO POLLING
                    var polledInstance = AsyncIncommingPoll();
                    if (polledInstance != null)
                    {
                        if (polledInstance.Status == TaskStatus.SUCCESS) _wfProvider.CompleteActivity(polledInstance);
                        if (polledInstance.Status == TaskStatus.FAIL) _wfProvider.FailActivity(polledInstance);
                    }

                    break;
            }

        }
    }
}
