/*
 * Starts the Windows Forms message loop on an STA thread with MainForm.
 */
using System;
using System.Windows.Forms;

namespace MyNamespace
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
