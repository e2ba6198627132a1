/*
 * Holds the MySQL connection string that is read from a JSON file.
 */
namespace PineCone.BusinessLogicProvider.MySql
{
    public class MySqlConfiguration
    {
        public string ConnectionString { get; set; }
    }
}
