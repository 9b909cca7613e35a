/*
 * Declares shared contracts and value enums for two namespaces: a socket connection interface, a
 * config provider that gets and sets an AccessRuleSet, and a logger with coded, categorised and
 * exception entry points, along with permission, execution-mode and syslog-level enums; under
 * App.Caching it adds connection, resource, edit-action and node-status enums. No behaviour lives
 * here, so implementers decide what each member does.
 */
using System;
using System.Net.Sockets;

namespace AccessControl {
	public interface ISocketConnection {

		bool IsOpen();

		Socket GetSocket();

		ConnectionInfo GetInfo();

		void SetInfo( ConnectionInfo value );

		void Start();

		bool CanConnect();

		void Close();
	}

	public enum AccessFlags
	{
		First = 1,
		Second = 2,
		Third = 3,
		Fourth = 4,
		Fifth = 5
	}

	public enum Permissions
	{
		None = 0,
		Execute = 1,
		/// <summary>
		/// View shares value 1 with Execute, so the two compare equal and ToString may return
		/// either name.
		/// </summary>
		View = 1,
		Write = 2,
		Read = 4,
		Delete = 8,
		/// <summary>
		/// All and Everything are both 15, which is Execute|Write|Read|Delete (1+2+4+8); Modify is
		/// 14, the same set without Execute.
		/// </summary>
		All = 15,
		Modify = 14,
		Everything = 15
	}

	public interface IConfigProvider {
		AccessRuleSet GetSettings();
		void SetSettings( AccessRuleSet value );
	}

	public enum ExecutionMode
	{
		Off = 0,
		Standby = 1,
		On = 2
	}

	public enum SyslogLevel
	{
		/// <summary>
		/// The numbers follow syslog severity ordering, where a lower value means more severe.
		/// </summary>
		Alert = 1,
		Critical = 2,
		Error = 3,
		Warning = 4,
		Notice = 5,
		Info = 6,
		Debug = 7
	}

	internal interface ILogger {
		void LogWithCategory( int code, LogOptions options, string format, params object[] args );

		void LogMessage( string format, params object[] args );

		void LogCoded( int code, string format, params object[] args );

		void LogCodedAlt( int code, string format, params object[] args );

		void LogException( Exception exception );

		void LogTrace( int code, string format, params object[] args );
	}

	internal enum LogOptions
	{
		Console = 6,
		File = 4,
		Journal = 3,
		Network = 8,
		Security = 9
	}
}

namespace App.Caching {

	internal enum ConnectionKind
	{
		Unset = 0,
		Connecting = 1,
		Connected = 2,
		Failed = 3
	}

	public enum ResourceType
	{
		Invalid      = -1,
		Cluster      = 0,
		vHost        = 1,
		vNodes       = 2,
		vInstances   = 3,
		vFileShare   = 4,
		vService     = 5,
		vDiskgroup   = 6,
		cNodes       = 7,
		cDiskgroup   = 8,
		cVolumes     = 9,
		vDocker      = 10,
		vAgs         = 11,
		vSqlAg       = 12,
		vPgsqlSharedDisk = 13,
		vPgsqlRepl       = 14
	}

	public enum EditAction
	{
		Invalid = -1,
		Add = 0,
		Edit = 1,
		Remove = 2
	}

	public enum NodeStatus
	{
		Invalid = -1,
		Active = 0,
		OffLine = 1,
		Freeze = 2,
		NoStorage = 3,
		NoService = 4,
		Disabled = 5,
		Down = 6,
		Inactive = 7
	}
}
