// Stand-in für die Server von Börse Stuttgart (Factsheet- und Suchseiten) und comdirect (historic.csv):
// ein HttpListener auf 127.0.0.1, der jede Seite aus der Datendatei kurse.txt und dem Datum berechnet.
// Aufruf: KursServer.exe <Port> <kurse.txt>
namespace KursServer
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text;

	class Program
	{
		static CultureInfo de = new CultureInfo("de-DE");

		static void Main(string[] args)
		{
			// Symbol, ISIN, ID_NOTATION, Kurs, Umsatz, Rendite, erster Handelstag
			string[][] daten = File.ReadAllLines(args[1]).Skip(1).Select(l => l.Split('\t')).ToArray();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string pfad = context.Request.Url.AbsolutePath;
				var abfrage = context.Request.QueryString;
				string antwort = null;
				if (pfad == "/inf/kursdaten/historic.csv")
				{
					string[] wert = daten.FirstOrDefault(d => d[2] == abfrage["ID_NOTATION"]);
					if (wert != null) antwort = Historisch(wert, DateTime.Parse(abfrage["DATETIME_TZ_START_RANGE_FORMATED"], de), DateTime.Parse(abfrage["DATETIME_TZ_END_RANGE_FORMATED"], de));
				}
				else if (pfad.StartsWith("/rd/de/"))
				{
					string gesucht = (abfrage["sSymbol"] ?? abfrage["searchterm"] ?? string.Empty).Split('.')[0];
					string[] wert = daten.FirstOrDefault(d => d[0] == gesucht || d[1] == gesucht);
					if (wert != null) antwort = Factsheet(wert, pfad.StartsWith("/rd/de/anleihen/"));
				}
				byte[] inhalt = Encoding.UTF8.GetBytes(antwort ?? "Nicht gefunden");
				context.Response.StatusCode = antwort == null ? 404 : 200;
				context.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
				context.Response.Close();
			}
		}

		static string Factsheet(string[] wert, bool anleihe)
		{
			double kurs = double.Parse(wert[3], de), umsatz = double.Parse(wert[4], de);
			string[] zeilen = {
				"Taxierung",
				anleihe ? "Last / Rendite" : "Last",
				kurs.ToString("N2", de) + (anleihe ? " / " + wert[5] + " %" : string.Empty),
				"Kurszeit", DateTime.Now.ToString("dd.MM.yyyy"), DateTime.Now.ToString("HH:mm:ss"),
				"Umsatz", umsatz >= 1000000 ? (umsatz / 1000000).ToString("0.#", de) + " Mio" : umsatz.ToString("N0", de),
				"Tageshoch / -tief", (kurs * 1.01).ToString("N2", de), (kurs * 0.99).ToString("N2", de),
				(kurs * 0.005).ToString("+0.00;-0.00", de), "Veränderung",
				"Jahreshoch / -tief", (kurs * 1.2).ToString("N2", de), (kurs * 0.8).ToString("N2", de) };
			return "<html><body>\n<h1>" + wert[0] + "</h1>\n" + string.Join("\n", zeilen.Select(z => "<div>" + z + "</div>")) + "\n</body></html>\n";
		}

		// eine Zeile je Wochentag im Bereich, ab dem ersten Handelstag
		static string Historisch(string[] wert, DateTime von, DateTime bis)
		{
			double kurs = double.Parse(wert[3], de), umsatz = double.Parse(wert[4], de);
			DateTime erster = DateTime.Parse(wert[6], de);
			StringBuilder csv = new StringBuilder(wert[0] + "\nDatum;Zeit;Eröffnung;Hoch;Tief;Schluss;Volumen\n");
			for (DateTime tag = von < erster ? erster : von; tag <= bis; tag = tag.AddDays(1))
			{
				if (tag.DayOfWeek == DayOfWeek.Saturday || tag.DayOfWeek == DayOfWeek.Sunday) continue;
				double schluss = kurs * (1 + ((tag - erster).Days % 20 - 10) / 200.0);
				csv.AppendFormat(de, "{0:dd.MM.yyyy};17:30;{1:N2};{2:N2};{3:N2};{4:N2};{5:N2}\n", tag, schluss * 0.995, schluss * 1.01, schluss * 0.99, schluss, Math.Round(umsatz * (1 + tag.Day % 5 / 10.0)));
			}
			return csv.ToString();
		}
	}
}
