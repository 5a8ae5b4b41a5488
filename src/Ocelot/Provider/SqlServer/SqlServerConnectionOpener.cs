/*
 * Empty implementation of the memberless IDBConnectionOpener.
 */
using GALREVAN.APIGateway.Provider.BaseDbProvider;

namespace Ocelot.Provider.SqlServer
{
    public class SqlServerConnectionOpener : IDBConnectionOpener
    {
    }
}
