/*
 * Entry point, driven by a host program that shares status values, a name and a server label
 * through SharedDalnozoBrowser.dll. It uses the shared status to choose quote or historical mode,
 * marks itself active, reads the working directory from the registry and hands it, along with a
 * log file there, to Pflege. Afterwards it resets the shared name and server to "?", sets its own
 * status to 2 and, in historical mode, posts a message to the host's window handle.
 */
namespace KursBrowser
{
	using System;
	using System.IO;
	using Microsoft.Win32;
	using System.Reflection;
	using System.Runtime.InteropServices;

	class Program
	{
        [DllImport("SharedDalnozoBrowser.dll")]
        public static extern int getHandle();

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern int getDalnozoStatus();

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern void setDalnozoStatus(int data);

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern int getBrowser1Status();

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern void setBrowser1Status(int data);

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern string getName();

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern string getServer();

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern void setServer(string data);

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern void setName(string data);

		[DllImport("user32.dll", EntryPoint = "PostMessageA")]
		private static extern int PostMessage(int hwnd, int wMsg, int wParam, int lParam);

        static void Main(string[] args)
		{
			/* impliziter modus ist am ende des datumstextes */
			bool bHistorisch = false;

			Console.WriteLine(string.Format("Kursbrowser1({0}) - Datum: {1}  {2}", Assembly.GetExecutingAssembly().GetName().Version, DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString()));
			// In historical mode the shared name carries the date range.
			string nameDatum = getName();

			// Status 0 or 2 ends the program at once without touching any shared value. Status 1
			// selects quotes and 3 historical prices; any other value runs in quote mode without
			// setting the server label.
			if (getDalnozoStatus() == 0 || getDalnozoStatus() == 2)
			{
				Console.WriteLine("Das Programm kann nur von DalnozoTicker aus gestartet werden!");
				return;
			}
			else if (getDalnozoStatus() == 1)
			{
				setServer("Börse Stuttgart");
			}
			else if (getDalnozoStatus() == 3)
			{
// historisch
				Console.WriteLine(nameDatum);
				setServer("Comdirect(historisch)");
				bHistorisch = true;

			}
			// An instance already marked active stops this one before it changes anything.
			if (getBrowser1Status() == 1)
			{
				Console.WriteLine("Das Programm ist bereits aktiv!");
				return;
			}
			setBrowser1Status(1);


            try
            {
				//open registry key
				RegistryKey RK = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dalnozo Software\DalnozoTicker\DATA");
				if (RK != null)
				{
					// A missing value makes ToString throw; the catch below reports it on the
					// console, and the shared values are still reset afterwards.
					string path = RK.GetValue("Arbeitsverzeichnis").ToString();
					if (path.Length > 0 && Directory.Exists(path))
					{
                        StreamWriter logfile = new StreamWriter(Path.Combine(path, "logKursBrowser.txt"));
                        Pflege pflege = new Pflege(logfile);
                        string ausgabe = string.Format("Kursbrowser1({0}) - Datum: {1}  {2}", Assembly.GetExecutingAssembly().GetName().Version, DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
                        logfile.WriteLine(ausgabe);
                        logfile.Flush();
                        pflege.DoProcessListe(path, bHistorisch, nameDatum);
                        logfile.WriteLine(string.Format("Fertig: {0}", DateTime.Now.ToLongTimeString()));
                        logfile.Flush();
                        logfile.Close();
					}
				}
				else
				{
					Console.WriteLine("DalnozoTicker nicht installiert oder kein Arbeitsverzeichnis vorhanden!");
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

            /* done zurück an DalnozoTicker melden */
            setServer("?");
            setName( "?");

            setBrowser1Status( 2);
            /* DalnozoTicker ist ggf im Modus warten auf Ende bei historischen Abfragen */
            int dalnozoTickerHandle = getHandle();
            // The message is posted only in historical mode, and only when a positive handle is
            // available.
            if (bHistorisch && dalnozoTickerHandle > 0)
            {
                Console.WriteLine("PostMessage " + dalnozoTickerHandle);
                const int WM_NET_COMMIT = 0x8083;
                PostMessage(dalnozoTickerHandle, WM_NET_COMMIT, 0, 3);
            }
			Console.WriteLine("Done!");
		}
	}
}
