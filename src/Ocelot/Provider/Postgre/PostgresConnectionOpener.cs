/*
 * Empty implementation of the memberless IDBConnectionOpener.
 */
using GALREVAN.APIGateway.Provider.BaseDbProvider;

namespace Ocelot.Provider.Postgre
{
    public class PostgresConnectionOpener : IDBConnectionOpener
    {
    }
}
