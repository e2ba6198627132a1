/*
 * Wraps an activity instance's existing data in a JSON object with a fixed name and a fresh GUID,
 * marks the instance successful and returns it.
 */
using System;

using PineCone.Model.Activity;


using Newtonsoft.Json;

namespace PineCone.SimpleSync
{
    public class SyncRunner : ActivityWorkerBase
    {

        protected override ActivityInstance SyncRun(ActivityInstance instance)
        {
            // Each call yields a new Id, and running the same instance twice nests the first run's
            // output inside Data.
            instance.Data = JsonConvert.SerializeObject(new {
                Name = "DemoSample",
                Data = instance.Data,
                Id = Guid.NewGuid().ToString()
            });

            instance.Status = TaskStatus.SUCCESS;


            return instance;
        }
    }
}
