// Stand-in für DalnozoTicker: tut nur dessen Teil beim Start von KursBrowser1. Er schreibt das Arbeitsverzeichnis
// in die Registry, setzt Handle, Status und Datumsbereich, startet KursBrowser1.exe, wartet und zeigt, was gemeldet wurde.
// "abbrechen" setzt DalnozoStatus 2, während ein Lauf geht.
namespace DalnozoTicker
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;

	class Program
	{
		[DllImport("SharedDalnozoBrowser.dll")]
		static extern void setHandle(int data);

		[DllImport("SharedDalnozoBrowser.dll")]
		static extern void setDalnozoStatus(int data);

		[DllImport("SharedDalnozoBrowser.dll")]
		static extern int getBrowser1Status();

		[DllImport("SharedDalnozoBrowser.dll")]
		static extern void setName(string data);

		[DllImport("SharedDalnozoBrowser.dll")]
		static extern string getName();

		[DllImport("SharedDalnozoBrowser.dll")]
		static extern string getServer();

		[DllImport("SharedDalnozoBrowser.dll")]
		static extern string getMessage();

		static int Main(string[] args)
		{
			if (args.Length == 1 && args[0] == "abbrechen")
			{
				setDalnozoStatus(2);
				return 0;
			}
			if (args.Length != 1 && args.Length != 3)
			{
				Console.WriteLine("Aufruf: DalnozoTicker.exe <Arbeitsverzeichnis> [<von> <bis>] | abbrechen");
				return 1;
			}
			RegistryKey RK = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dalnozo Software\DalnozoTicker\DATA");
			RK.SetValue("Arbeitsverzeichnis", Path.GetFullPath(args[0]));
			RK.Close();
			setHandle(Process.GetCurrentProcess().Id);
			setName(args.Length == 3 ? args[1] + " bis " + args[2] : string.Empty);
			setDalnozoStatus(args.Length == 3 ? 3 : 1);

			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KursBrowser1.exe") + "\"");
			start.UseShellExecute = false;
			start.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
			Process.Start(start).WaitForExit();

			Console.WriteLine("Browser1Status: " + getBrowser1Status());
			Console.WriteLine("Server: " + getServer());
			Console.WriteLine("Name: " + getName());
			Console.WriteLine(getMessage());
			setDalnozoStatus(0);
			return 0;
		}
	}
}
