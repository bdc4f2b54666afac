/*
 * Fetches historical daily prices as CSV from the server configured under the "Comdirect" app
 * setting. The rows are added as Kurs elements to the instrument's XML element and also written as
 * tab-separated lines to a shared writer. ScanHistorisch walks backwards from the end date in
 * windows of 141 days, and ScanPage parses one window.
 */
namespace KursBrowser
{
	using System;
	using System.Collections;
	using System.Configuration;
	using System.IO;
	using System.Net;
	using System.Xml.Linq;

	internal class ServerComdirect
	{
		/// <summary>
		/// Static, and assigned only by the first constructor after Done resets it; the header is
		/// still written on every construction.
		/// </summary>
		private static StreamWriter sw;

		public ServerComdirect(StreamWriter lf)
		{
			if (sw == null) sw = lf;
			sw.WriteLine("WKN\tDatum\tEröffnung\tHoch\tTief\tSchluß\tUmsatz");
		}

		public void WriteLine(string line)
		{
			if (sw != null) sw.WriteLine(line);
		}
		public void Done()
		{
			if (sw != null) sw.Close();
			sw = null;
		}
		private static string Clean(string word)
		{
			return word.Replace(".", "");
		}
		static bool ScanPage(string uri, XElement el, String wkn)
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
				// Lines are added before the trigger is checked, so the header line starting with
				// "Datum;Zeit" is itself not collected.
				if (welcome && line.Length > 0) arlist.Add(line);
				if (line.StartsWith("Datum;Zeit")) welcome = true;
			}
			wresp.Close();
			int cnt = 0;

			foreach (string val in arlist)
			{
				XElement elKurs = new XElement("Kurs");
				char[] delim = { ';' };
				string[] values = val.Split(delim);
				// A row needs seven fields and a ten-character first field; field 1 is skipped,
				// and fields 2 to 5 lose their dots.
				if (values.Length >= 7 && values[0].Length == 10)
				{
					elKurs.Add(new XAttribute("datum", values[0]));
					elKurs.Add(new XAttribute("erster", Clean(values[2])));       
					elKurs.Add(new XAttribute("hoch", Clean(values[3]))); 
					elKurs.Add(new XAttribute("tief", Clean(values[4])));
					elKurs.Add(new XAttribute("schluss", Clean(values[5])));
					// E.g. "1.234,00" becomes "1234".
					string volume = values[6].Replace(".", "").Replace(",00", "");
					elKurs.Add(new XAttribute("volumen", volume));

					el.Add(elKurs);

					if (sw != null)
					{
						string output = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", wkn, values[0], Clean(values[2]), Clean(values[3]), Clean(values[4]), Clean(values[5]), volume);
						sw.WriteLine(output);
					}

					cnt++;
				}
			}
			// A window with fewer than 70 usable rows ends the walk.
			return cnt < 70;
		}
		public static void ScanHistorisch(XElement el, DateTime vonDate, DateTime bisDate)
		{
			DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);
			if (ticker.comID.Length == 0)
			{
				el.Add(new XElement("Comment", "Keine historischen Kurse möglich, da keine ComdirectID vorhanden."));
				return;
			}
			DateTime von = vonDate;
			DateTime bis = bisDate;
			if (DateTime.Compare(bis, DateTime.Now) > 0)
			{
				bis = bisDate = DateTime.Now;
			}
			// Each window runs from bis minus 141 days to bis, clipped to vonDate; the next window
			// ends the day before the current start.
			von = bis.AddDays(-141.0);
			if (DateTime.Compare(von, vonDate) < 0) von = vonDate;

			bool bFertig = false;

			while (! bFertig)
			{
				Console.WriteLine(von.ToShortDateString() + " - " + bis.ToShortDateString());
				string uri = ConfigurationManager.AppSettings["Comdirect"] + "/inf/kursdaten/historic.csv?DATETIME_TZ_END_RANGE_FORMATED=";
				uri += bis.ToShortDateString();
				uri += "&WITH_EARNINGS=false&ID_NOTATION=";
				uri += ticker.comID;
				uri += "&INTERVALL=16&DATETIME_TZ_START_RANGE_FORMATED=";
				uri += von.ToShortDateString();
				el.Add(new XElement("Uri",  uri));
				bFertig = ScanPage(uri, el, ticker.wkn);
				bis = von.AddDays(-1.0);
				von = bis.AddDays(-141.0);
				// The walk also stops once a window's end falls before vonDate.
				if (DateTime.Compare(bis, vonDate) < 0) bFertig = true;
				if (DateTime.Compare(von, vonDate) < 0) von = vonDate;
			}


		}
	}
}
