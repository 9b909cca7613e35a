/*
 * Opens a single process-wide system D-Bus connection on first request and returns it afterwards,
 * under a lock that subclasses share.
 */
using Tmds.DBus;

namespace App.Persistence
{
    public class DBusConnectionProvider
    {
        protected static object connectionLock = new object();
        private static Connection sharedConnection;

        protected static Connection GetSharedConnection()
        {
            lock (connectionLock)
            {
                if (sharedConnection == null)
                {
                    var connection = new Connection(Address.System);
                    var connectTask = connection.ConnectAsync();
                    connectTask.Wait();
                    // The connection is stored only after the connect succeeds, so a failed
                    // connect throws, leaves the field null, and the next call retries.
                    sharedConnection = connection;
                }

                return sharedConnection;
            }
        }
    }
}
