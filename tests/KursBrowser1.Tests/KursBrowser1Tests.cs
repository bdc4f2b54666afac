/*
 * Runs KursBrowser1.exe as a separate process, either through the bash script stubs/start (which
 * goes through DalnozoTicker) or directly after writing the shared status file by hand, and then
 * checks its console output, the files it leaves in the working directory and the log. Every child
 * process gets the same HOME and DALNOZO_SHARED from Start, so the registry value, the shared
 * status block and the browser all meet in one temporary directory per test. Dispose removes that
 * directory again.
 */
namespace KursBrowser.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Xml.Linq;
	using Xunit;

	// KursBrowser1.exe als Prozess, wie DalnozoTicker ihn startet: über stubs/start oder von Hand
	public class KursBrowser1Tests : IDisposable
	{
		/// <summary>
		/// Resolved from the compile-time path of this source file, two folders up, so the tests
		/// need the source tree present when they run.
		/// </summary>
		static readonly string stubs = Stubs();
		static readonly string bin = Path.Combine(stubs, "DalnozoTicker", "bin", "Debug", "net48");
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own HOME and cannot
		/// see another test's registry value or shared file.
		/// </summary>
		readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		readonly string arbeit;

		public KursBrowser1Tests()
		{
			arbeit = Directory.CreateDirectory(Path.Combine(home, "Arbeitsverzeichnis")).FullName;
			File.Copy(Path.Combine(stubs, "Arbeitsverzeichnis", "Liste1.txt"), Path.Combine(arbeit, "Liste1.txt"));
		}

		public void Dispose() => Directory.Delete(home, true);

		static string Stubs([CallerFilePath] string datei = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(datei), "..", "..", "stubs"));

		Process Start(string programm, string argumente)
		{
			// UseShellExecute must be false, or neither the environment variables nor the
			// redirected output would take effect.
			ProcessStartInfo start = new ProcessStartInfo(programm, argumente) { UseShellExecute = false, RedirectStandardOutput = true };
			start.EnvironmentVariables["HOME"] = home;
			// This is the same path VonHand writes to, so a status written there is what
			// KursBrowser1 and a DalnozoTicker "abbrechen" call read and change.
			start.EnvironmentVariables["DALNOZO_SHARED"] = Path.Combine(home, "shared");
			return Process.Start(start);
		}

		string Lauf(string programm, string argumente)
		{
			Process prozess = Start(programm, argumente);
			// The output is read to the end before waiting, so a child that fills the pipe cannot
			// block while the test waits for it to exit.
			string ausgabe = prozess.StandardOutput.ReadToEnd();
			prozess.WaitForExit();
			return ausgabe;
		}

		// DalnozoStatus und Browser1Status, wie DalnozoTicker sie vor dem Start setzt (Layout von stubs/SharedDalnozoBrowser.c)
		string VonHand(byte dalnozoStatus, byte browser1Status)
		{
			// Three 4-byte little-endian ints: the handle stays 0, DalnozoStatus is at offset 4
			// and Browser1Status at offset 8.
			File.WriteAllBytes(Path.Combine(home, "shared"), new byte[] { 0, 0, 0, 0, dalnozoStatus, 0, 0, 0, browser1Status, 0, 0, 0 });
			return Lauf("mono", Path.Combine(bin, "KursBrowser1.exe"));
		}

		[Fact]
		public void StartNurDurchDalnozoTickerUndNurEinmal()
		{
			string ausgabe = VonHand(0, 0);
			Assert.Contains("Das Programm kann nur von DalnozoTicker aus gestartet werden!", ausgabe);
			Assert.DoesNotContain("Done!", ausgabe);

			ausgabe = VonHand(1, 1);
			Assert.Contains("Das Programm ist bereits aktiv!", ausgabe);
			Assert.DoesNotContain("Done!", ausgabe);
		}

		[Fact]
		public void OhneArbeitsverzeichnisInDerRegistry()
		{
			// Nothing has run DalnozoTicker with this HOME, so there is no Arbeitsverzeichnis
			// value, even though the status check passes.
			Assert.Contains("DalnozoTicker nicht installiert oder kein Arbeitsverzeichnis vorhanden!", VonHand(1, 0));
		}

		[Fact]
		public void AktuelleKurseVonBoerseStuttgart()
		{
			// eine leere Art oder eine mit Leerzeichen ist nur unbekannt: die Zeilen danach werden noch gelesen
			string liste = Path.Combine(arbeit, "Liste1.txt");
			var zeilen = File.ReadAllLines(liste, Encoding.GetEncoding(1252)).ToList();
			// Inserted right after the header, so both odd rows are read before all the others.
			zeilen.InsertRange(1, new[] { "8\t\t000008\t\tX\t\tStuttgart\tBörse Stuttgart\tOhne Art", "9\tEdel metall\t000009\t\tY\t\tStuttgart\tBörse Stuttgart\tSilber" });
			File.WriteAllLines(liste, zeilen, Encoding.GetEncoding(1252));
			// With only a directory argument DalnozoTicker sets status 1, which asks for current
			// quotes.
			Assert.Contains("Browser1Status: 2\nServer: ?\nName: ?", Lauf("bash", Path.Combine(stubs, "start") + " " + arbeit));

			var kurse = File.ReadAllLines(Path.Combine(arbeit, "Kurse1.txt")).Skip(1).Select(z => z.Split('\t')).ToDictionary(f => f[0]);
			// id wkn datum zeit erster hoch tief kurs plusminus volumen name
			Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d$", kurse["1"][2] + " " + kurse["1"][3]);
			// Kurs 1234,56 gives Tageshoch 1234.56 × 1.01 = 1246.9056 and Veränderung 1234.56 ×
			// 0.005 = 6.1728 on the stub page, shown there as "1.246,91" and "+6,17". A volume
			// shown as "1,5 Mio" is expected back as 1500000.
			Assert.Equal(new[] { "1246,91", "1222,21", "1234,56", "+6,17", "1500000" }, kurse["1"].Skip(5).Take(5));
			Assert.Equal("187,30", kurse["2"][7]);
			Assert.Equal("2,17", kurse["3"][7]);
			Assert.Equal("98,45", kurse["4"][7]);
			Assert.Equal(new[] { "101,25", "+0,51", "2300000" }, kurse["5"].Skip(7).Take(3));
			Assert.False(kurse.ContainsKey("6"));
			Assert.False(File.Exists(Path.Combine(arbeit, "Kurse1.part")));

			string log = File.ReadAllText(Path.Combine(arbeit, "logKursBrowser.txt"));
			// The browser sends the symbol with its suffix, and the stub server uses only the part
			// before the dot.
			Assert.Contains("sSymbol=BAS.MUN", log);
			Assert.Contains("Symbol nicht vorhanden oder Börsenplatz nicht implementiert.", log);
			Assert.Contains("Art: Rohstoff", log);
			// The space in the Art shows up in the log as _x0020_.
			Assert.Contains("Art: Edel_x0020_metall", log);
			Assert.Equal("Ohne Art", kurse["8"][10]);

			XElement root = XElement.Load(Path.Combine(arbeit, "ergebnis.xml"));
			Assert.Equal("1234,56", (string)root.Element("Aktie").Element("Kurs").Attribute("kurs"));
			Assert.Equal("101,25", (string)root.Element("Anleihe").Element("Kurs").Attribute("kurs"));
			Assert.All(root.Elements(), e => Assert.Equal("Börse Stuttgart", (string)e.Elements("Server").Single()));
		}

		[Fact]
		public void HistorischeKurseVonComdirect()
		{
			// With a date range DalnozoTicker sets status 3, which asks for historical prices.
			string ausgabe = Lauf("bash", Path.Combine(stubs, "start") + " " + arbeit + " 01.01.2026 30.06.2026");
			Assert.Matches(@"Nachricht an \d+: 0x8083, 0, 3", ausgabe);

			string[] zeilen = File.ReadAllLines(Path.Combine(arbeit, "historisch.txt"));
			Assert.Matches(@"^BASF11\t\d\d\.\d\d\.2026(\t\d+,\d\d){4}\t\d+$", zeilen[1]);
			var tage = zeilen.Skip(1).Select(z => z.Split('\t')).ToLookup(f => f[0], f => DateTime.ParseExact(f[1], "dd.MM.yyyy", null));
			// 1 January and 30 June 2026 are a Thursday and a Tuesday, so the stub's weekday loop
			// yields both range ends.
			Assert.Equal(new DateTime(2026, 1, 1), tage["BASF11"].Min());
			Assert.Equal(new DateTime(2026, 6, 30), tage["BASF11"].Max());
			// This security starts later than the range, because the stub begins at the later of
			// the range start and its first trading day.
			Assert.Equal(new DateTime(2026, 4, 1), tage["847101"].Min());

			XElement root = XElement.Load(Path.Combine(arbeit, "ergebnis.xml"));
			Assert.Equal(5, root.Elements().Count(e => e.Element("Comment") != null));
			Assert.All(root.Elements(), e => Assert.Equal("Comdirect(historisch)", (string)e.Elements("Server").Single()));
		}

		[Fact]
		public void AbbrechenNachDemWertpapierInArbeit()
		{
			Process lauf = Start("bash", Path.Combine(stubs, "start") + " " + arbeit + " 01.01.2026 30.06.2026");
			string zeile;
			while ((zeile = lauf.StandardOutput.ReadLine()) != "BASF") Assert.NotNull(zeile);
			Lauf("mono", Path.Combine(bin, "DalnozoTicker.exe") + " abbrechen");
			string rest = lauf.StandardOutput.ReadToEnd();
			lauf.WaitForExit();

			Assert.DoesNotContain("Fondak", rest);
			Assert.Contains("Browser1Status: 2\nServer: ?\nName: ?", rest);
			// The security in progress is still completed, and no later security is started.
			Assert.All(File.ReadAllLines(Path.Combine(arbeit, "historisch.txt")).Skip(1), z => Assert.StartsWith("BASF11\t", z));
		}
	}
}
