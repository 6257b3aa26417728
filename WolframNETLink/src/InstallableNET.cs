using Wolfram.NETLink;

namespace Wolfram.NETLink {
	public class InstallableNET {

		private static void Main(string[] args) {

			IKernelLink kernelLink;

			// Create an IKernelLink using the command-line arguments. This will call ConnectToKernel or LaunchKernel,
			// depending on whether "-linkmode connect" or "-linkmode launch" is included as a command-line argument.
			try {
				kernelLink = MathLinkFactory.CreateKernelLink(args);

			} catch (MathLinkException) {
				// No link exists to close when creation fails, so the program just exits without
				// reporting the error.
				return;
			}

			// This command installs NETLink and initializes the running kernel for use with NETLink.
			if (!Install.install(kernelLink)) {
				// Close the link before exiting so the kernel side is not left attached to a dead
				// process.
				kernelLink.Close();
				return;
			}

			// Finally, start the Reader to keep the program going. 
			Reader.StartReader(kernelLink, true);

		}

	}

}
