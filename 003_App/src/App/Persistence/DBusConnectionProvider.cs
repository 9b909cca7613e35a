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
                    sharedConnection = new Connection(Address.System);
                    var connectTask = sharedConnection.ConnectAsync();
                    connectTask.Wait();
                }

                return sharedConnection;
            }
        }
    }
}
