/*
 * Fetches a quote page for one instrument from the server configured under the "BoerseStuttgart"
 * app setting and fills a DalnozoTickerQuote with the figures read from it. Each Scan method
 * builds a query text from the instrument's identifiers and a path for its kind, or logs and
 * returns null when no usable text results. ScanPage downloads the page, strips markup and keeps
 * the non-empty lines from the "Taxierung" line on. ArrayGetValue then reads values at fixed
 * offsets from label lines. The Scan methods log through a static writer, so a BoerseStuttgart
 * instance must be built before the first call.
 */
namespace KursBrowser
{
	using System.Configuration;
	using System.Net;
	using System.IO;
	using System.Collections;
	using System.Xml.Linq;

	internal class BoerseStuttgart
	{
		/// <summary>
		/// Only the first constructor call, made while this is still null, assigns it; writers
		/// passed in later are ignored.
		/// </summary>
		private static StreamWriter logfile;

		public BoerseStuttgart(StreamWriter lf)
		{ 
			if (logfile == null) logfile = lf;
		}

		static public DalnozoTickerQuote ScanFonds(XElement el)
		{
			DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);
			string abfragetext = ticker.defaultAbfragetext;
			// defaultAbfragetext always ends in a four-character suffix, so a length of four or
			// less means an empty symbol; then, as for Frankfurt, the ISIN with .FSE is used. With
			// no ISIN either, the text is just ".FSE" and the check below returns null.
			if (ticker.boerse == "Frankfurt" || abfragetext.Length <= 4)
			{
				abfragetext = ticker.isin + ".FSE";
			}
			if (abfragetext.Length <= 4)
			{
				logfile.WriteLine("ISIN oder Symbol nicht vorhanden oder Börsenplatz nicht implementiert. Die url zur Abfrage kann daher nicht bestimmt werden.");
				logfile.WriteLine("ISIN: " + ticker.isin);
				logfile.WriteLine("Symbol: " + ticker.symbol);
				logfile.WriteLine("Börse: " + ticker.boerse);
				return null;
			}
			
			string uri = ConfigurationManager.AppSettings["BoerseStuttgart"] + "/rd/de/fonds/factsheet?sSymbol=" + abfragetext;
			logfile.WriteLine("URI: " + uri);

			// Labels are found only in lines from "Taxierung" on. A label that is not found gives
			// an empty string, which leaves the matching field empty.
			ArrayList arlist = ScanPage(uri, "Taxierung", ticker.wkn);

			// Offsets count lines from the label line: 1 and 2 are the next two lines, -1 the line
			// before, -2 two before. For lines X, "Tageshoch / -tief", H, T, the volume is X, hoch
			// is H and tief is T.
			ticker.kurs = ParseFloat(ArrayGetValue(arlist, "Last", 1));
			ticker.datum = ArrayGetValue(arlist, "Kurszeit", 1);
			string z = ArrayGetValue(arlist, "Kurszeit", 2);
			// Keeps hours and minutes, e.g. "17:35:12" becomes "17:35".
			if (z.Length >= 5) ticker.zeit = z.Substring(0, 5);
			ticker.volumen = ArrayGetValue(arlist, "Tageshoch / -tief", -1);

			ticker.hoch = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 1));
			ticker.tief = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 2));
			ticker.plusminus = ParseFloat(ArrayGetValue(arlist, "Jahreshoch / -tief", -2));
			ticker.uri = uri;
			return ticker;
		}
		static public DalnozoTickerQuote ScanAktie(XElement el)
		{
			DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);
			string abfragetext = ticker.defaultAbfragetext;
			// There is no ISIN fallback here: an empty symbol leaves only the suffix, and the
			// instrument is skipped.
			if (abfragetext.Length <= 4)
			{
				logfile.WriteLine("Symbol nicht vorhanden oder Börsenplatz nicht implementiert. Die url zur Abfrage kann daher nicht bestimmt werden.");
				logfile.WriteLine("Symbol: " + ticker.symbol);
				logfile.WriteLine("Börse: " + ticker.boerse);
				return null;
			}
			
			string uri = ConfigurationManager.AppSettings["BoerseStuttgart"] + "/rd/de/aktien/factsheet?sSymbol=" + abfragetext;
			logfile.WriteLine("URI: " + uri);

			ArrayList arlist = ScanPage(uri, "Taxierung", ticker.wkn);

			ticker.kurs = ParseFloat(ArrayGetValue(arlist, "Last", 1));
			ticker.datum = ArrayGetValue(arlist, "Kurszeit", 1);
			string z = ArrayGetValue(arlist, "Kurszeit", 2);
			if (z.Length >= 5) ticker.zeit = z.Substring(0, 5);
			ticker.volumen = ParseVolume(ArrayGetValue(arlist, "Tageshoch / -tief", -1));

			ticker.hoch = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 1));
			ticker.tief = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 2));
			ticker.plusminus = ParseFloat(ArrayGetValue(arlist, "Jahreshoch / -tief", -2));
			ticker.uri = uri;
			return ticker;
		}

		static public DalnozoTickerQuote ScanOptionsschein(XElement el)
		{
			DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);
			string abfragetext = ticker.defaultAbfragetext;
			// defaultAbfragetext is overwritten in both branches: Frankfurt uses the symbol with
			// .FSE, and every other exchange uses the ISIN with .EWX. The length check below
			// therefore fails only when the chosen identifier is empty.
			if (ticker.boerse == "Frankfurt")
			{
				abfragetext = ticker.symbol + ".FSE";
			}
			else
			{
				abfragetext = ticker.isin + ".EWX";
			}
			if (abfragetext.Length <= 4)
			{
				logfile.WriteLine("ISIN oder Symbol nicht vorhanden oder Börsenplatz nicht implementiert. Die url zur Abfrage kann daher nicht bestimmt werden.");
				logfile.WriteLine("ISIN: " + ticker.isin);
				logfile.WriteLine("Symbol: " + ticker.symbol);
				logfile.WriteLine("Börse: " + ticker.boerse);
				return null;
			}
			
			string uri = ConfigurationManager.AppSettings["BoerseStuttgart"] + "/rd/de/os/factsheet?sSymbol=" + abfragetext;
			logfile.WriteLine("URI: " + uri);

			ArrayList arlist = ScanPage(uri, "Taxierung", ticker.wkn);

			ticker.kurs = ParseFloat(ArrayGetValue(arlist, "Last", 1));
			ticker.datum = ArrayGetValue(arlist, "Kurszeit", 1);
			string z = ArrayGetValue(arlist, "Kurszeit", 2);
			if (z.Length >= 5) ticker.zeit = z.Substring(0, 5);
			ticker.volumen = ParseVolume(ArrayGetValue(arlist, "Tageshoch / -tief", -1));

			ticker.hoch = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 1));
			ticker.tief = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 2));
			ticker.plusminus = ParseFloat(ArrayGetValue(arlist, "Jahreshoch / -tief", -2));
			ticker.uri = uri;
			return ticker;
		}

		static public DalnozoTickerQuote ScanZertifikate(XElement el)
		{
			DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);
			// Uses the bare symbol, or the ISIN when the symbol is empty, with no exchange suffix.
			// The check below therefore rejects any identifier of four characters or fewer, not
			// only empty ones.
			string abfragetext = ticker.symbol;
			if (abfragetext == string.Empty) abfragetext = ticker.isin;

			if (abfragetext.Length <= 4)
			{
				logfile.WriteLine("Symbol nicht vorhanden oder Börsenplatz nicht implementiert. Die url zur Abfrage kann daher nicht bestimmt werden.");
				logfile.WriteLine("ISIN: " + ticker.isin);
				logfile.WriteLine("Symbol: " + ticker.symbol);
				logfile.WriteLine("Börse: " + ticker.boerse);
				return null;
			}
			
			string uri = ConfigurationManager.AppSettings["BoerseStuttgart"] + "/rd/de/search/?searchterm=" + abfragetext + "&LANG=de";
			logfile.WriteLine("URI: " + uri);

			ArrayList arlist = ScanPage(uri, "Taxierung", ticker.wkn);

			ticker.kurs = ParseFloat(ArrayGetValue(arlist, "Last", 1));
			ticker.datum = ArrayGetValue(arlist, "Kurszeit", 1);
			string z = ArrayGetValue(arlist, "Kurszeit", 2);
			if (z.Length >= 5) ticker.zeit = z.Substring(0, 5);
			ticker.volumen = ParseVolume(ArrayGetValue(arlist, "Tageshoch / -tief", -1));

			ticker.hoch = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 1));
			ticker.tief = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 2));
			ticker.plusminus = ParseFloat(ArrayGetValue(arlist, "Jahreshoch / -tief", -2));
			ticker.uri = uri;
			return ticker;
		}

		static public DalnozoTickerQuote ScanAnleihe(XElement el)
		{
			DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);
			string abfragetext = ticker.defaultAbfragetext;
			if (abfragetext == string.Empty) abfragetext = ticker.isin;

			if (abfragetext.Length <= 4)
			{
				logfile.WriteLine("Symbol nicht vorhanden oder Börsenplatz nicht implementiert. Die url zur Abfrage kann daher nicht bestimmt werden.");
				logfile.WriteLine("ISIN: " + ticker.isin);
				logfile.WriteLine("Symbol: " + ticker.symbol);
				logfile.WriteLine("Börse: " + ticker.boerse);
				return null;
			}

			string uri = ConfigurationManager.AppSettings["BoerseStuttgart"] + "/rd/de/anleihen/factsheet?sSymbol=" + abfragetext;
			logfile.WriteLine("URI: " + uri);

			ArrayList arlist = ScanPage(uri, "Taxierung", ticker.wkn);

			// The price comes from the line after "Last / Rendite". When that text holds a '/'
			// after its first character, only the part before it is kept, e.g. "98,50 / 3,21"
			// becomes "98,50".
			ticker.kurs = ParseFloat(ArrayGetValue(arlist, "Last / Rendite", 1));
			int pos = ticker.kurs.IndexOf('/');
			if (pos > 0) ticker.kurs = ticker.kurs.Substring(0, pos).Trim();
			ticker.datum = ArrayGetValue(arlist, "Kurszeit", 1);
			string z = ArrayGetValue(arlist, "Kurszeit", 2);
			if (z.Length >= 5) ticker.zeit = z.Substring(0, 5);
			ticker.volumen = ParseVolume(ArrayGetValue(arlist, "Tageshoch / -tief", -1));

			ticker.hoch = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 1));
			ticker.tief = ParseFloat(ArrayGetValue(arlist, "Tageshoch / -tief", 2));
			ticker.plusminus = ParseFloat(ArrayGetValue(arlist, "Jahreshoch / -tief", -2));
			ticker.uri = uri;
			return ticker;
		}

// read a derivative page and return to array of stringlines
		static ArrayList ScanPage(string uri, string begintrigger, string wkn)
		{
			WebRequest wr = WebRequest.Create(uri);
			WebResponse wresp = wr.GetResponse();
			Stream stm = wresp.GetResponseStream();
			StreamReader sr = new StreamReader(stm, System.Text.Encoding.Default, true);

			ArrayList arlist = new ArrayList();

			string line;
			bool welcome = false;
			while ((line = sr.ReadLine()) != null)
			{
				line = RemoveTags(line);
				// The trigger line itself is kept; from it to the end of the page every non-empty
				// line is collected.
				if (line == begintrigger) welcome = true;
				if (welcome && line.Length > 0) arlist.Add(line);

			}
			wresp.Close();
			return arlist;
		}

		/// <summary>
		/// Returns the line at the signed offset from the first matching label whose target index
		/// lies between 0 and Count - 2; matches whose target falls outside that range are passed
		/// over. With 10 lines and the label at index 8, offset 1 targets index 9 and is rejected.
		/// When nothing qualifies, the result is an empty string, never null.
		/// </summary>
		static private string ArrayGetValue(ArrayList array, string trigger, int off)
		{
			for (int z = 0; z < array.Count; z++)
			{
				if ((string)array[z] == trigger)
				{
					int offstart = z + off;
					if (offstart >= 0 && offstart < array.Count - 1)
					{
						return (string)array[offstart];
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// When "Mio" appears after the first character, the text before it is parsed with the
		/// current culture and multiplied by one million; under a German culture "2,5 Mio" becomes
		/// "2500000". If parsing fails, the trimmed text without "Mio" is returned.
		/// </summary>
		static private string ParseVolume(string value)
		{
			int p = value.IndexOf("Mio");
			if (p > 0)
			{
				value = value.Substring(0, p).Trim();
				try
				{
					double l = System.Double.Parse(value);
					l *= 1000000.0;
					value = l.ToString("G");
				}
				catch { }
			}
			return value;
		}

		/// <summary>
		/// Removes every dot and keeps commas, e.g. "1.234,56" becomes "1234,56".
		/// </summary>
		static private string ParseFloat(string value)
		{
			return value.Replace(".", "");
		}

		/// <summary>
		/// Repeatedly deletes the span from the first '&lt;' to the first '&gt;', then trims;
		/// "&lt;td&gt;&lt;b&gt;12,5&lt;/b&gt;&lt;/td&gt;" becomes "12,5". The loop stops as soon as
		/// the first '&gt;' comes before the first '&lt;', so "a&gt;b&lt;c&gt;" is left unchanged.
		/// </summary>
		static string RemoveTags(string line)
		{
			line = line.Trim();
			
			bool brk = false;
			while (! brk)
			{
				int startpos = line.IndexOf('<');
				int endpos = line.IndexOf('>');
				if (endpos > startpos && startpos >= 0)
				{
					line = line.Remove(startpos, endpos - startpos + 1);
					startpos = -1;
				}
				else brk = true;
			}
			return line.Trim();
		}

		void WriteArrayToFile(ArrayList array, string file)
		{
			StreamWriter sw = new StreamWriter(file);
			foreach (string line in array) sw.WriteLine(line);
			sw.Close();
	
		}

	}
}
