/*
 * Holds the settings that DynamoProvider.Initialize reads from its JSON file: the region system
 * name, the key pair passed to BasicAWSCredentials, and the table to query.
 */
namespace PineCone.BusinessLogicProvider.DynamoDB
{
    public class DynamoDBConfiguration
    {
        public string Region
        {
            get;
            set;
        }

        public string AccessKeyID
        {
            get;
            set;
        }

        public string SecretAccessKey
        {
            get;
            set;
        }

        public string User
        {
            get;
            set;
        }

        public string TableName
        {
            get;
            set;
        }
    }
}
