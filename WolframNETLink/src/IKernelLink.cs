namespace Wolfram.NETLink {
	/// <summary>
	/// A link to the kernel. An expression is written as a function head with its argument count,
	/// followed by its arguments, or as an atom; EndPacket sends what was written. A read or write on a
	/// closed or broken link throws MathLinkException.
	/// </summary>
	public interface IKernelLink {

		void PutFunction(string head, int argCount);

		/// <summary>
		/// Puts an int or long as an integer, a double as a real, a string, a bool as the symbol True
		/// or False, and null as Null; any other value throws ArgumentException and writes nothing.
		/// </summary>
		void Put(object value);

		void PutSymbol(string name);

		void EndPacket();

		ExpressionType GetNextExpressionType();

		string GetFunction(out int argCount);

		long GetInteger();

		double GetDouble();

		string GetString();

		string GetSymbol();

		void Close();

	}

}
