/*
 * Holds one instrument's identifiers and quote figures as strings, filled first from an XML
 * element and then by the scanners.
 */
namespace KursBrowser
{
	using System.Xml.Linq;

	internal class DalnozoTickerQuote
	{
		/// <summary>
		/// All fields start as empty strings, so fields that are never set read as empty rather
		/// than null.
		/// </summary>
		public string name     = string.Empty;
		public string isin     = string.Empty;
		public string symbol   = string.Empty;
		public string wkn      = string.Empty;
		public string server   = string.Empty;
		public string comID    = string.Empty;
		public string boerse   = string.Empty;
		public string id       = string.Empty;
		public string uri      = string.Empty;

		/// <summary>
		/// Once the constructor has run, this is always the symbol plus a four-character exchange
		/// suffix. An empty symbol therefore leaves a text of length four, which the scanners treat
		/// as missing.
		/// </summary>
		public string defaultAbfragetext = string.Empty;

		public string erster = string.Empty;
		public string hoch   = string.Empty;
		public string tief   = string.Empty;
		public string kurs   = string.Empty;

		public string plusminus = string.Empty;
		public string datum     = string.Empty;
		public string zeit      = string.Empty;
		public string volumen   = string.Empty;

		/// <summary>
		/// Reads known child elements by name; a repeated name keeps the last value, and other
		/// names are ignored.
		/// </summary>
		public DalnozoTickerQuote(XElement el)
		{
			foreach (XElement elNode in el.Nodes())
			{
				if (elNode.Name == "Name") name = elNode.Value;
				if (elNode.Name == "Symbol") symbol = elNode.Value;
				if (elNode.Name == "WKN") wkn = elNode.Value;
				if (elNode.Name == "ISIN") isin = elNode.Value;
				if (elNode.Name == "Börse") boerse = elNode.Value;
				if (elNode.Name == "BiutickerId") id = elNode.Value;
				if (elNode.Name == "ComdirectId") comID = elNode.Value;
			}

			// abfrage ticker wird aus symbol und börsenname aufgebaut.
			if (boerse == "Stuttgart")
			{
				defaultAbfragetext = symbol + ".STU";
			}
			else if (boerse == "München")
			{
				defaultAbfragetext = symbol + ".MUN";
			}
			else if (boerse == "Hamburg")
			{
				defaultAbfragetext = symbol + ".HAM";
			}
			else if (boerse == "Hannover")
			{
				defaultAbfragetext = symbol + ".HAN";
			}
			else if (boerse == "Berlin")
			{
				defaultAbfragetext = symbol + ".BER";
			}
			else if (boerse == "Düsseldorf")
			{
				defaultAbfragetext = symbol + ".DUS";
			}
			else if (boerse == "XETRA")
			{
				defaultAbfragetext = symbol + ".ETR";
			}
			else if (boerse == "Frankfurt")
			{
				defaultAbfragetext = symbol + ".FSE";
			}
			else
			{
				// Any exchange name not listed above, including an empty one, gets the same suffix
				// as Frankfurt.
				defaultAbfragetext = symbol + ".FSE";
			}

		}

	}
}
