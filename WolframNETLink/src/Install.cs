namespace Wolfram.NETLink {
	/// <summary>
	/// Tells the kernel what it can call into .NET.
	/// </summary>
	public static class Install {

		/// <summary>
		/// Sends the definition of NETCall, whose arguments the kernel hands on as the list
		/// {type, method, args} in a CallPacket with index 0, then End[]. False when the link fails.
		/// </summary>
		public static bool install(IKernelLink link) {
			try {
				link.PutFunction("DefineExternal", 3);
				link.Put("NETCall[type_String, method_String, args___]");
				link.Put("{type, method, args}");
				link.Put(0);
				link.EndPacket();

				link.PutFunction("End", 0);
				link.EndPacket();
				return true;
			} catch (MathLinkException) {
				return false;
			}
		}

	}

}
