namespace Wolfram.NETLink {
	/// <summary>
	/// The kinds of expression that travel over a link; each value is also the tag byte that starts
	/// the expression on the wire.
	/// </summary>
	public enum ExpressionType : byte {
		Function = (byte)'F',
		Integer = (byte)'I',
		Real = (byte)'R',
		String = (byte)'S',
		Symbol = (byte)'Y'
	}

}
