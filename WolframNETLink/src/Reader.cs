using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Wolfram.NETLink {
	/// <summary>
	/// Answers the kernel's calls into .NET on a thread of its own until the link ends.
	/// </summary>
	public static class Reader {

		/// <summary>
		/// Starts the reader thread: a foreground thread when dieWhenLinkEnds is true, so the program
		/// ends with the link, else a background one.
		/// </summary>
		public static void StartReader(IKernelLink link, bool dieWhenLinkEnds) {
			var thread = new Thread(() => Run(link));
			thread.IsBackground = !dieWhenLinkEnds;
			thread.Start();
		}

		// Reads CallPacket[index, {type, method, args...}] and answers ReturnPacket[result], or
		// ReturnPacket[$Failed] when the call fails, until the link ends; then closes it.
		private static void Run(IKernelLink link) {
			try {
				while (true) {
					link.GetFunction(out _);
					link.GetInteger();
					link.GetFunction(out int count);
					var call = new object[count];
					for (int i = 0; i < count; ++i)
						call[i] = GetArgument(link);

					link.PutFunction("ReturnPacket", 1);
					try {
						link.Put(Type.GetType((string)call[0], true).InvokeMember((string)call[1],
							BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, call.Skip(2).ToArray()));
					} catch (Exception e) when (!(e is MathLinkException)) {
						// No such type or method, a method that threw, or a result the link cannot carry.
						link.PutSymbol("$Failed");
					}
					link.EndPacket();
				}
			} catch (MathLinkException) {
				link.Close();
			}
		}

		private static object GetArgument(IKernelLink link) {
			switch (link.GetNextExpressionType()) {
				case ExpressionType.Integer:
					long n = link.GetInteger();
					// An int where it fits: the binder widens an int to long or double, but never narrows.
					return n >= int.MinValue && n <= int.MaxValue ? (object)(int)n : n;
				case ExpressionType.Real:
					return link.GetDouble();
				default:
					return link.GetString();
			}
		}

	}

}
