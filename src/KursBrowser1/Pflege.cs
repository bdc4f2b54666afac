/*
 * Runs one pass over the instrument list in the working directory: each tab-separated line of
 * Liste1.txt becomes an XML element, then either current quotes or historical prices are fetched
 * for every element. Current quotes go to Kurse1.part, which replaces Kurse1.txt only at the end;
 * historical rows go to historisch.txt. In both modes the enriched tree is saved as ergebnis.xml.
 * Before each instrument the loops read the shared status, stop when it is 2, and publish the
 * instrument's name.
 */
namespace KursBrowser
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;
	using System.Threading;

	internal class Pflege
	{
		private StreamWriter logfile;
		private StreamWriter sw;

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern void setName(string data);

		[DllImport("SharedDalnozoBrowser.dll")]
		public static extern int getDalnozoStatus();

		/// <summary>
		/// Set by DoProcessListe; DoProcessHistorisch uses outHistory and xmlFile, so it must run
		/// after that setup.
		/// </summary>
		string inFile = string.Empty;
		string outFile = string.Empty;
		string outHistory = string.Empty;
		string doneFile = string.Empty;
		string xmlFile = string.Empty;

		public Pflege(StreamWriter lf)
		{
			this.logfile = lf;
		}

		public void DoProcessHistorisch(XElement root, DateTime von, DateTime bis)
		{
			/* historisch*/
			ServerComdirect server = new ServerComdirect(new StreamWriter(outHistory));

			//handle historischen element
			foreach (XElement el in root.Nodes())
			{
				
				if (getDalnozoStatus() == 2) break;
				DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);

				logfile.WriteLine("");
				logfile.WriteLine(string.Format("Verarbeite: {0} ({1})", ticker.name, DateTime.Now.ToLongTimeString()));
				logfile.Flush();

				setName(ticker.name);
				Console.WriteLine(ticker.name);

				ServerComdirect.ScanHistorisch(el, von, bis);
				Thread.Sleep(1500);	
			}
			// Closes the shared history writer before the tree, which now holds the fetched rows,
			// is saved.
			server.Done();
			root.Save(xmlFile);	
		}

		public void DoProcessListe(string path, bool bHistorisch, string nameDatum)
		{
			inFile = Path.Combine(path, "Liste1.txt");
			outFile = Path.Combine(path, "Kurse1.part");
			outHistory = Path.Combine(path, "historisch.txt");
			doneFile = Path.Combine(path, "Kurse1.txt");
			xmlFile = Path.Combine(path, "ergebnis.xml");

			XName rootElement = "root";
			XElement root = new XElement(rootElement, new XAttribute("user", "biuticker"), new XAttribute("herkunft", "KursBrowser1"), new XAttribute("version", Assembly.GetEntryAssembly().GetName().Version), new XAttribute("datum", DateTime.Now.ToShortDateString()), new XAttribute("zeit", DateTime.Now.ToShortTimeString()));
			/* original in-Datei*/
			try
			{
				// Encoding Windows-1252  ist hier wichtig z. B. für das 'Ä' in Bärlauk
				System.Text.Encoding codep = System.Text.Encoding.GetEncoding(1252);

				using (StreamReader sr = new StreamReader(inFile, codep))
				{
					// The first line is read and discarded, so it never becomes an element.
					string line = sr.ReadLine();
					while ((line = sr.ReadLine()) != null)
					{
						XElement el = ReadAktieFromLine(line, bHistorisch);
						if (el != null) root.Add(el);
					}
				}
			}
			catch (Exception e)
			{
				// Any failure while reading, not only a missing file, is logged this way;
				// processing goes on with the elements read so far.
				logfile.WriteLine("Fehler:" + inFile + " nicht gefunden");
				logfile.WriteLine(e.Message);
				logfile.Flush();
			}

			if (bHistorisch)
			{
				DateTime bis = DateTime.Now;
				DateTime von = new DateTime(2010, 1, 1);
				// A 25-character name is split into two ten-character dates at positions 0 and 15.
				// If a part fails to parse, TryParse leaves that bound at DateTime.MinValue
				// instead of its default.
				if (nameDatum.Length == 25)
				{
					string d1 = nameDatum.Substring(0,10);
					string d2 = nameDatum.Substring(15,10);
					DateTime.TryParse(d1, out von);
					DateTime.TryParse(d2, out bis);
				}
				DoProcessHistorisch(root, von, bis);
				return;
			}
			/* Ausgabe an DalnozoTicker */

			/*BörseStuttgart*/
			BoerseStuttgart server = new BoerseStuttgart(logfile);
			
			StreamWriter SW = new StreamWriter(outFile);
			SW.WriteLine("<id>\t<wkn>\t<datum>\t<zeit>\t<erster>\t<hoch>\t<tief>\t<kurs>\t<plusminus>\t<volumen>\t<name>");
			//handle stuttgarter element
			foreach (XElement el in root.Nodes())
			{
				if (getDalnozoStatus() == 2) break;
				DalnozoTickerQuote ticker = new DalnozoTickerQuote(el);

				logfile.WriteLine("");
				logfile.WriteLine(string.Format("Verarbeite: {0} ({1})", ticker.name, DateTime.Now.ToLongTimeString()));
				logfile.Flush();

				setName(ticker.name);
				Console.WriteLine(ticker.name);

				// The element name, taken from the list's second column, selects the scanner; a
				// scanner that returns null causes the instrument to be skipped below.
				if (el.Name == "Fonds")
				{
					ticker = BoerseStuttgart.ScanFonds(el);
				}
				else if (el.Name == "Aktie")
				{
					ticker = BoerseStuttgart.ScanAktie(el);
				}
				else if (el.Name == "Optionsschein")
				{
					ticker = BoerseStuttgart.ScanOptionsschein(el);
				}
				else if (el.Name == "Zertifikate")
				{
					ticker = BoerseStuttgart.ScanZertifikate(el);
				}
				else if (el.Name == "Anleihe")
				{
					ticker = BoerseStuttgart.ScanAnleihe(el);
				}
				else
				{
					// For an unknown kind, ticker stays the one built from the element, so a line
					// holding only its identifiers and name, plus an empty Kurs element, is still
					// written.
					logfile.WriteLine("Diese Art Wertapiere ist (noch) nicht implementiert.");
					logfile.WriteLine("Art: " + el.Name);
					logfile.Flush();
				}

				if (ticker != null)
				{
					if (ticker.uri.Length > 0)
					{
						XElement elUri = new XElement("Uri", ticker.uri);
						el.Add(elUri);
					}
					XElement elKurs = new XElement("Kurs");
					if (ticker.datum.Length > 0)
						elKurs.Add(new XAttribute("datum", ticker.datum));
					if (ticker.zeit.Length > 0)
						elKurs.Add(new XAttribute("zeit", ticker.zeit));
					if (ticker.kurs.Length > 0)
						elKurs.Add(new XAttribute("kurs", ticker.kurs));
					if (ticker.erster.Length > 0)
						elKurs.Add(new XAttribute("erster", ticker.erster));
					if (ticker.hoch.Length > 0)
						elKurs.Add(new XAttribute("hoch", ticker.hoch));
					if (ticker.tief.Length > 0)
						elKurs.Add(new XAttribute("tief", ticker.tief));
					if (ticker.volumen.Length > 0)
						elKurs.Add(new XAttribute("volumen", ticker.volumen));
					if (ticker.plusminus.Length > 0)
						elKurs.Add(new XAttribute("plusminus", ticker.plusminus));

					el.Add(elKurs);

					/* Ausgabe ..txt */
/*		id	wkn	datum	zeit	erster	hoch	tief	kurs	plusminus	volumen	name */
					string output = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}", ticker.id, ticker.wkn, ticker.datum, ticker.zeit, ticker.erster, ticker.hoch, ticker.tief, ticker.kurs, ticker.plusminus, ticker.volumen, ticker.name);
					SW.WriteLine(output);
					SW.Flush();
				}
			}
			// Also reached after a stop request, so the partial list is still published.
			SW.Close();
			root.Save(xmlFile);
			// File.Move fails when the target exists, hence the delete; Kurse1.txt is replaced
			// only after the part file is complete.
			if (File.Exists(doneFile)) File.Delete(doneFile);
			File.Move(outFile, doneFile);
		}

		/// <summary>
		/// Maps one line to an element: column 0 is the id, 1 the element name, 2 the WKN, 3 the id
		/// used for historical queries, 4 the symbol, 5 the ISIN, 6 the exchange, 7 the server and
		/// 8 the name. Lines with fewer than nine fields give null.
		/// </summary>
		XElement ReadAktieFromLine(string line, bool bHistorisch)
		{
			char[] delim = { '\t' };
			string[] val = line.Split(delim);
			if (val.Length >= 9)
			{
				// Characters not allowed in XML names are escaped, so such a name no longer
				// matches the kinds dispatched on; an empty column becomes "_".
				XElement element = new XElement(System.Xml.XmlConvert.EncodeLocalName(val[1].Length > 0 ? val[1] : "_"));

				//pflichtfelder
				element.Add(new XElement("Name", val[8]));
				element.Add(new XElement("WKN", val[2]));

				element.Add(new XElement("Symbol", val[4]));
				element.Add(new XElement("ISIN", val[5]));
				element.Add(new XElement("Börse", val[6]));

				//entweder, oder
				if (bHistorisch) element.Add(new XElement("Server", "Comdirect(historisch)"));
				if (!bHistorisch) element.Add(new XElement("Server", val[7]));

//Felder für historisch
				element.Add(new XElement("ComdirectId", val[3]));
				element.Add(new XElement("BiutickerId", val[0]));

				return element;
			}
			else return null;
		}
	}
}
