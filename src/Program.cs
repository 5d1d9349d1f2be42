/*
 * Runs the fingerprint reader form's message loop until the form closes.
 */
using System;
using System.Windows.Forms;

using Symbol.BSCR;

namespace CalibrateMC75{
	static class Program
	{
		[MTAThread]
		static void Main()
		{
			Application.Run(new FingerprintReaderForm());
		}
	}
}
