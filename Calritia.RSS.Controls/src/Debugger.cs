using System;

namespace Calritia.RSS {
	class Debugger {
		public static void WriteLine(object s) {
			if (s != null) {
				try {
					Console.WriteLine(s.ToString());
				} catch (Exception) {
				}
			}
		}

	}
}
