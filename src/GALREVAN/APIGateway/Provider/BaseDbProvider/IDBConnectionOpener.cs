/*
 * A memberless marker interface and a holder for one connection string.
 */
namespace GALREVAN.APIGateway.Provider.BaseDbProvider
{
    public interface IDBConnectionOpener
    {
    }

    public class OcelotConfigDbConfiguration
    {
        public string ConnectionString { get; set; }
    }
}
