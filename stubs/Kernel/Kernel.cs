// The kernel's plain stand-in, not a kernel: the host program that starts InstallableNET and calls
// into it can't be had here. It makes its link from its own command line, prints each definition that
// it receives, then sends each line of its input that calls a defined function and prints the result.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Wolfram.NETLink;

namespace Kernel {
	public class Program {

		private static void Main(string[] args) {
			IKernelLink link = MathLinkFactory.CreateKernelLink(args);

			// DefineExternal[pattern, arguments, index] packets until End[]; a call of the pattern's head
			// is sent with its index.
			var defined = new Dictionary<string, long>();
			while (link.GetFunction(out _) != "End") {
				string pattern = link.GetString();
				link.GetString();
				defined[pattern.Substring(0, pattern.IndexOf('['))] = link.GetInteger();
				Console.WriteLine(pattern);
			}

			string line;
			while ((line = Console.ReadLine()) != null) {
				List<object> arguments = Parse(line, out string head);
				if (arguments == null || !defined.TryGetValue(head, out long index)) {
					Console.WriteLine(line);
					continue;
				}

				link.PutFunction("CallPacket", 2);
				link.Put(index);
				link.PutFunction("List", arguments.Count);
				foreach (object argument in arguments)
					link.Put(argument);
				link.EndPacket();

				link.GetFunction(out _);
				Console.WriteLine(GetResult(link));
			}
			link.Close();
		}

		// Reads head[argument, ...] whose arguments are strings, integers and reals; null for any other line.
		private static List<object> Parse(string line, out string head) {
			line = line.Trim();
			int open = line.IndexOf('[');
			head = open < 0 ? line : line.Substring(0, open).Trim();
			if (open < 0 || !line.EndsWith("]"))
				return null;

			var arguments = new List<object>();
			foreach (Match token in Regex.Matches(line.Substring(open + 1, line.Length - open - 2), "\"([^\"]*)\"|[^,\\s]+")) {
				if (token.Groups[1].Success)
					arguments.Add(token.Groups[1].Value);
				else if (long.TryParse(token.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
					arguments.Add(integer);
				else if (double.TryParse(token.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
					arguments.Add(real);
				else
					return null;
			}
			return arguments;
		}

		private static string GetResult(IKernelLink link) {
			switch (link.GetNextExpressionType()) {
				case ExpressionType.Integer:
					return link.GetInteger().ToString(CultureInfo.InvariantCulture);
				case ExpressionType.Real:
					return link.GetDouble().ToString(CultureInfo.InvariantCulture);
				case ExpressionType.String:
					return link.GetString();
				default:
					return link.GetSymbol();
			}
		}

	}

}
