using Caching;
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace Melretro.SQLsafe.Service.Backup
{
	/// <summary>
	/// 	Starts the backup service.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// 	TCP port listened on when none is given.
		/// </summary>
		private const int DefaultPort = 8730;

		/// <summary>
		/// 	Publishes the service on the port given as the first argument, else on the default
		/// 	one, and runs until the process is ended.
		/// </summary>
		private static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
			Start(port);
			Console.WriteLine("Listening on tcp://localhost:{0}/{1} and tcp://localhost:{0}/{2}",
			                  port, typeof(BackupServiceManager).Name, typeof(StatusReceiver).Name);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// 	Registers a TCP channel on <paramref name="port"/> and publishes the service's objects
		/// 	as well-known singletons under their class names.
		/// </summary>
		internal static void Start(int port)
		{
			ChannelServices.RegisterChannel(new TcpChannel(port), false);
			RemotingConfiguration.RegisterWellKnownServiceType(
				typeof(BackupServiceManager), typeof(BackupServiceManager).Name, WellKnownObjectMode.Singleton);
			RemotingConfiguration.RegisterWellKnownServiceType(
				typeof(StatusReceiver), typeof(StatusReceiver).Name, WellKnownObjectMode.Singleton);
		}
	}
}
