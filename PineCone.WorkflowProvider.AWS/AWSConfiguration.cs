/*
 * Holds the settings read from JSON that pick the AWS region, credentials and Simple Workflow
 * domain.
 */
namespace PineCone.WorkflowProvider.AWS
{
    public class AWSConfiguration
    {
        public string Region { get; set; }
        public string AccessKeyID { get; set; }
        public string SecretAccessKey { get; set; }
        public string User { get; set; }
        public string SWFDomain { get; set; }
    }
}
