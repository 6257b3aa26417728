using System;

namespace Wolfram.NETLink {
	/// <summary>
	/// Thrown when a link cannot be made from the command line, or when a read or write on a link
	/// fails because it is closed or broken.
	/// </summary>
	public class MathLinkException : Exception {

		public MathLinkException(string message) : base(message) { }

		public MathLinkException(string message, Exception inner) : base(message, inner) { }

	}

}
