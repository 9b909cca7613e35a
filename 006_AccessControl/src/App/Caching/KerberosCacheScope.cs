/*
 * Points the process-wide KRB5CCNAME environment variable at a file credential cache while a scope
 * is acquired. One static lock ensures only one scope, across all threads, holds the variable at a
 * time. Release clears the variable again.
 */
using System;

namespace App.Caching
{
	internal sealed partial class KerberosCacheScope : IDisposable
	{
		public static KerberosCacheScope Create(string aa, string ab)
		{
			KerberosCacheScope ac = new KerberosCacheScope();
			ac.Initialize(aa, ab);
			return ac;
		}

		private KerberosCacheScope()
		{
		}

		public void Acquire()
		{
			if (!acquired)
			{
				// Monitor ownership is per thread, so Release must run on the thread that called
				// Acquire. The acquired flag makes repeated Acquire or Release calls no-ops.
				System.Threading.Monitor.Enter(environmentLock);
				acquired = true;
				AccessControl.KerberosNative.setenv("KRB5CCNAME", "FILE:" + cachePath, 1);
			}
		}
		public void Release()
		{
			if (acquired)
			{
				acquired = false;
				AccessControl.KerberosNative.setenv("KRB5CCNAME", "", 1);
				System.Threading.Monitor.Exit(environmentLock);
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		public nint GetHandle()
		{
			return IntPtr.Zero;
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
			this.FreeResources();
		}

		~KerberosCacheScope()
		{
			this.FreeResources();
		}

		private bool acquired;

		private static object environmentLock = new object();

		private nint context;

		private nint cache;

		private string cachePath;
	}
}
