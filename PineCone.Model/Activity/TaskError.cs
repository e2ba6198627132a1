/*
 * Describes why an activity failed: a short reason plus longer details.
 */
namespace PineCone.Model.Activity
{
    public class TaskError
    {
        public string Reason { get; set; }

        public string Details { get; set; }
    }
}
