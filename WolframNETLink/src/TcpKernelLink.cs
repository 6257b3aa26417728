using System;
using System.IO;
using System.Net.Sockets;

namespace Wolfram.NETLink {
	/// <summary>
	/// An IKernelLink over a TCP connection on this machine. Each expression goes over the stream as
	/// its ExpressionType tag byte followed by its value: a function head with its argument count, a
	/// 64-bit integer, a double, or a string for a string or a symbol.
	/// </summary>
	public class TcpKernelLink : IKernelLink {

		private readonly TcpClient client;
		private readonly BinaryReader reader;
		private readonly BinaryWriter writer;

		// The tag that GetNextExpressionType has read and the next Get has not taken yet.
		private ExpressionType? next;

		public TcpKernelLink(TcpClient client) {
			this.client = client;
			NetworkStream stream = client.GetStream();
			reader = new BinaryReader(stream);
			writer = new BinaryWriter(new BufferedStream(stream));
		}

		public void PutFunction(string head, int argCount) {
			Write(ExpressionType.Function, () => { writer.Write(head); writer.Write(argCount); });
		}

		public void Put(object value) {
			switch (value) {
				case null:
					PutSymbol("Null");
					break;
				case bool b:
					PutSymbol(b ? "True" : "False");
					break;
				case int _:
				case long _:
					Write(ExpressionType.Integer, () => writer.Write(Convert.ToInt64(value)));
					break;
				case double d:
					Write(ExpressionType.Real, () => writer.Write(d));
					break;
				case string s:
					Write(ExpressionType.String, () => writer.Write(s));
					break;
				default:
					throw new ArgumentException("A " + value.GetType() + " cannot be put on the link.");
			}
		}

		public void PutSymbol(string name) {
			Write(ExpressionType.Symbol, () => writer.Write(name));
		}

		public void EndPacket() {
			Guard(() => { writer.Flush(); return true; });
		}

		public ExpressionType GetNextExpressionType() {
			if (next == null)
				next = Guard(() => (ExpressionType)reader.ReadByte());
			return next.Value;
		}

		public string GetFunction(out int argCount) {
			Take(ExpressionType.Function);
			string head = Guard(reader.ReadString);
			argCount = Guard(reader.ReadInt32);
			return head;
		}

		public long GetInteger() {
			Take(ExpressionType.Integer);
			return Guard(reader.ReadInt64);
		}

		public double GetDouble() {
			Take(ExpressionType.Real);
			return Guard(reader.ReadDouble);
		}

		public string GetString() {
			Take(ExpressionType.String);
			return Guard(reader.ReadString);
		}

		public string GetSymbol() {
			Take(ExpressionType.Symbol);
			return Guard(reader.ReadString);
		}

		public void Close() {
			client.Close();
		}

		private void Write(ExpressionType type, Action value) {
			Guard(() => { writer.Write((byte)type); value(); return true; });
		}

		// Reads the next tag and checks that it is the one the caller expects.
		private void Take(ExpressionType type) {
			ExpressionType found = GetNextExpressionType();
			next = null;
			if (found != type)
				throw new MathLinkException("Expected a " + type + " on the link, but found a " + found + ".");
		}

		private static T Guard<T>(Func<T> io) {
			try {
				return io();
			} catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
				throw new MathLinkException("The link is closed or broken: " + e.Message, e);
			}
		}

	}

}
