/*
 * Tests the installable program over a loopback TCP link, with the test playing the kernel's side.
 * It also checks that CreateKernelLink refuses command lines it cannot use.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Wolfram.NETLink;
using Xunit;

namespace Tests
{
    public class InstallableNETTests
    {
        // Sends CallPacket[0, {arguments}] and takes the head of the answer, ReturnPacket[result].
        static void Call(IKernelLink link, params object[] arguments)
        {
            link.PutFunction("CallPacket", 2);
            // Index 0 matches the index sent with DefineExternal; Reader reads that index and
            // drops it.
            link.Put(0);
            link.PutFunction("List", arguments.Length);
            foreach (var argument in arguments)
                link.Put(argument);
            link.EndPacket();
            Assert.Equal("ReturnPacket", link.GetFunction(out _));
        }

        [Fact]
        public void ProgramInstallsAndAnswersCallsUntilTheLinkCloses()
        {
            // As launch mode does: listen on a free port and start the program to connect to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var program = typeof(InstallableNET).Assembly.Location;
            // Connect mode makes the started program connect to this listener, and AcceptTcpClient
            // then waits for it.
            using var process = Process.Start("dotnet", $"\"{program}\" -linkmode connect -linkname {port}");
            IKernelLink link = new TcpKernelLink(listener.AcceptTcpClient());
            listener.Stop();

            Assert.Equal("DefineExternal", link.GetFunction(out var count));
            Assert.Equal(3, count);
            Assert.Equal("NETCall[type_String, method_String, args___]", link.GetString());
            Assert.Equal("{type, method, args}", link.GetString());
            Assert.Equal(0, link.GetInteger());
            Assert.Equal("End", link.GetFunction(out count));

            // Reader turns 3 and 4 back into ints because both fit, so Math.Max(int, int) binds
            // and 4 comes back as an integer.
            Call(link, "System.Math", "Max", 3L, 4L);
            Assert.Equal(4, link.GetInteger());
            Call(link, "System.String", "Concat", "a", "b");
            Assert.Equal("ab", link.GetString());
            // Type.GetType throws for an unknown type, and Reader answers that with the symbol
            // $Failed and keeps reading.
            Call(link, "No.Such.Type", "X");
            Assert.Equal("$Failed", link.GetSymbol());

            link.Close();
            // Closing the link ends Reader's loop, and the program is expected to exit within ten
            // seconds.
            Assert.True(process.WaitForExit(10000));
        }

        [Fact]
        public void CreateKernelLinkRefusesBadArguments()
        {
            // Without -linkmode the mode is neither connect nor launch.
            Assert.Throws<MathLinkException>(() => MathLinkFactory.CreateKernelLink(new[] { "-linkname", "1234" }));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves a port with nothing listening on it, so connecting to
            // it fails.
            listener.Stop();
            Assert.Throws<MathLinkException>(() => MathLinkFactory.CreateKernelLink(new[] { "-linkmode", "connect", "-linkname", port.ToString() }));
        }
    }
}
