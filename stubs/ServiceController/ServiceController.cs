// Stand-in for the Windows Service Control Manager and System.ServiceProcess.ServiceController,
// which Mono does not implement. It holds only what the control panel calls. A service named
// <name> is the ServiceBase of that ServiceName in <name>.exe in the program's folder: Start runs
// it in an AppDomain of its own (where the SCM gives it a process) and calls its OnStart,
// ExecuteCommand its OnCustomCommand, and Stop its OnStop before the AppDomain is unloaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class ServiceController
	{
		// Running services by name, shared by every ServiceController of this program.
		private static readonly Dictionary<string, KeyValuePair<AppDomain, ServiceHost>> running = new Dictionary<string, KeyValuePair<AppDomain, ServiceHost>>();

		private readonly string name;

		public ServiceController(string name)
		{
			this.name = name;
		}

		// As for a service that is not installed, a name with no such program throws.
		private string ProgramPath()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe");
			if (!File.Exists(path))
				throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
			return path;
		}

		public ServiceControllerStatus Status
		{
			get
			{
				ProgramPath();
				lock (running)
					return running.ContainsKey(name) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
			}
		}

		public void Start()
		{
			string path = ProgramPath();
			lock (running)
			{
				if (running.ContainsKey(name))
					throw new InvalidOperationException("An instance of the service " + name + " is already running.");
				AppDomain domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(path) });
				try
				{
					ServiceHost host = (ServiceHost)domain.CreateInstanceAndUnwrap(typeof(ServiceHost).Assembly.FullName, typeof(ServiceHost).FullName);
					host.Create(path, name);
					host.Call("OnStart", new object[] { new string[0] });
					running.Add(name, new KeyValuePair<AppDomain, ServiceHost>(domain, host));
				}
				catch (Exception e)
				{
					AppDomain.Unload(domain);
					throw new InvalidOperationException("Cannot start service " + name + ": " + e.Message, e);
				}
			}
		}

		public void Stop()
		{
			KeyValuePair<AppDomain, ServiceHost> service = Running();
			lock (running)
				running.Remove(name);
			try
			{
				service.Value.Call("OnStop", new object[0]);
			}
			finally
			{
				AppDomain.Unload(service.Key);
			}
		}

		public void ExecuteCommand(int command)
		{
			Running().Value.Call("OnCustomCommand", new object[] { command });
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			DateTime end = DateTime.Now + timeout;
			while (Status != desiredStatus)
			{
				if (DateTime.Now > end)
					throw new TimeoutException("Time out has expired and the operation has not been completed.");
				Thread.Sleep(250);
			}
		}

		private KeyValuePair<AppDomain, ServiceHost> Running()
		{
			ProgramPath();
			lock (running)
			{
				if (!running.ContainsKey(name))
					throw new InvalidOperationException("Service " + name + " is not running.");
				return running[name];
			}
		}
	}

	/// <summary>
	/// Lives in the service's AppDomain and calls its ServiceBase there.
	/// </summary>
	public sealed class ServiceHost : MarshalByRefObject
	{
		private object service;

		public void Create(string path, string name)
		{
			foreach (Type type in Assembly.LoadFrom(path).GetTypes())
			{
				Type baseType = type.BaseType;
				while (baseType != null && baseType.FullName != "System.ServiceProcess.ServiceBase")
					baseType = baseType.BaseType;
				if (baseType == null || type.IsAbstract) continue;

				object candidate = Activator.CreateInstance(type);
				if ((string)type.GetProperty("ServiceName").GetValue(candidate, null) == name)
					service = candidate;
			}
			if (service == null)
				throw new InvalidOperationException(path + " holds no service named " + name + ".");
		}

		public void Call(string method, object[] arguments)
		{
			service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, arguments);
		}

		// The service lives as long as its AppDomain, not a remoting lease.
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
