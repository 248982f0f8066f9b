/*
 * Reads the download URL, process name and display name from the first three arguments, but only
 * when more than two are given. It then trims trailing spaces from the URL and runs the update
 * form.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualBasic;
namespace updator
{
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			if (args.Length > 2)
			{
				Form1.fileURL = args[0];
				Form1.processName = args[1];
				Form1.applicationName = args[2];
			}
			while (Strings.Right(Form1.fileURL, 1) == " ")
			{
				Form1.fileURL = Strings.Left(Form1.fileURL, Strings.Len(Form1.fileURL) - 1);
			}
			System.Windows.Forms.Application.Run(new Form1());
		}
	}
}
