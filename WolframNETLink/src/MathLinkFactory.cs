using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Wolfram.NETLink {
	/// <summary>
	/// Makes kernel links over TCP connections on this machine.
	/// </summary>
	public static class MathLinkFactory {

		/// <summary>
		/// Reads -linkmode and -linkname from a command line: "-linkmode connect -linkname PORT" or
		/// "-linkmode launch -linkname COMMAND".
		/// </summary>
		public static IKernelLink CreateKernelLink(string[] args) {
			string mode = null, name = null;
			for (int i = 0; i + 1 < args.Length; ++i) {
				if (string.Equals(args[i], "-linkmode", StringComparison.OrdinalIgnoreCase))
					mode = args[i + 1];
				else if (string.Equals(args[i], "-linkname", StringComparison.OrdinalIgnoreCase))
					name = args[i + 1];
			}

			if (name == null)
				throw new MathLinkException("No -linkname was given.");
			if (string.Equals(mode, "connect", StringComparison.OrdinalIgnoreCase))
				return ConnectToKernel(name);
			if (string.Equals(mode, "launch", StringComparison.OrdinalIgnoreCase))
				return LaunchKernel(name);
			throw new MathLinkException("-linkmode must be connect or launch.");
		}

		/// <summary>
		/// Connects to the peer that listens on the given port of this machine.
		/// </summary>
		public static IKernelLink ConnectToKernel(string linkName) {
			if (!int.TryParse(linkName, out int port))
				throw new MathLinkException("-linkname must be a port to connect to: " + linkName);
			try {
				return new TcpKernelLink(new TcpClient("localhost", port));
			} catch (Exception e) when (e is SocketException || e is ArgumentOutOfRangeException) {
				throw new MathLinkException("Could not connect to port " + port + ": " + e.Message, e);
			}
		}

		/// <summary>
		/// Listens on a free port of this machine, starts the command line (a program and its arguments)
		/// with "-linkmode connect -linkname PORT" added, and takes its connection.
		/// </summary>
		public static IKernelLink LaunchKernel(string commandLine) {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try {
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				string command = commandLine.Trim();
				int split = command.IndexOf(' ');
				string program = split < 0 ? command : command.Substring(0, split);
				string arguments = split < 0 ? "" : command.Substring(split + 1);
				Process process = Process.Start(new ProcessStartInfo(program, arguments + " -linkmode connect -linkname " + port) {
					UseShellExecute = false
				});

				Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
				if (Task.WaitAny(accepted, process.WaitForExitAsync()) != 0)
					throw new MathLinkException("The launched program ended before it connected: " + commandLine);
				return new TcpKernelLink(accepted.Result);
			} catch (Exception e) when (e is Win32Exception || e is InvalidOperationException) {
				throw new MathLinkException("Could not launch " + commandLine + ": " + e.Message, e);
			} finally {
				listener.Stop();
			}
		}

	}

}
