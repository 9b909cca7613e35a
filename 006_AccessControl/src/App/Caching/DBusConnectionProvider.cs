/*
 * Holds one lazily created, process-wide connection to the D-Bus system bus, opened synchronously
 * on first request while holding connectionLock.
 */
using Tmds.DBus;

namespace App.Caching
{
	public class DBusConnectionProvider
	{
		protected static Connection GetConnection()
		{
			lock(global::App.Caching.DBusConnectionProvider.connectionLock)
			{
				if (DBusConnectionProvider.connection == null)
				{
					Connection c = new Connection(Address.System);
					System.Threading.Tasks.Task ad = c.ConnectAsync();
					ad.Wait();
					DBusConnectionProvider.connection = c;
				}
				return DBusConnectionProvider.connection;
			}
		}

		private static Connection connection;

		/// <summary>
		/// Protected so that derived classes can guard their own cached proxies with the same lock.
		/// </summary>
		protected static object connectionLock = new object();
	}
}
