// Stand-in of the host payroll system's API (Soneta.Kadry): employees, their history records,
// contracts, pay grades and allowances, written from the callers in src/. It is not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Types;

namespace Soneta.Kadry
{
    public enum PłećOsoby { Kobieta, Mężczyzna }

    public enum StNiepełnosprawności { Brak, Lekkiego, Umiarkowanego }

    public enum RodzajeObnizeniaPodstawZUS { Brak, Dochody }

    public enum RodzajStawkiZaszeregowania { Miesięczna, Godzinowa, Proporcjonalna, Zryczałtowana, Normatywna }

    public enum TypStawkiZaszeregowania { Zwykłe, Minimalne }

    public class Pracownik
    {
        private CzasyPracownika czasy;

        public Session Session { get; set; }
        public PracHistorie Historia { get; } = new();
        public List<Dodatek> Dodatki { get; } = new();
        public FeatureCollection Features { get; } = new();
        public DniPracy DniPracy { get; } = new();
        public CzasyPracownika Czasy => czasy ??= new CzasyPracownika(this);

        /// <summary>The history record in force that day: the last one begun by then, else the first.</summary>
        public PracHistoria this[Date data] => Historia.LastOrDefault(h => h.Aktualnosc.From <= data) ?? Historia.FirstOrDefault();
    }

    public class PracHistorie : List<PracHistoria>
    {
        public IEnumerable<PracHistoria> this[Func<PracHistoria, bool> warunek] => this.Where(warunek);
    }

    public class PracHistoria
    {
        public FromTo Aktualnosc { get; set; }
        public Etat Etat { get; } = new();
        public PłećOsoby Plec { get; set; }
        public Niepelnosprawnosc StopienNiepelnosp { get; } = new();
        public Wlasciciel Wlasciciel { get; } = new();
    }

    public class Niepelnosprawnosc
    {
        public StNiepełnosprawności Stopien { get; set; }
    }

    public class Wlasciciel
    {
        public RodzajeObnizeniaPodstawZUS RodzajObnizeniaPodstawyZUS { get; set; }
    }

    /// <summary>The contract. Here the employment and effective periods are the contract's own.</summary>
    public class Etat
    {
        public Zaszeregowanie Zaszeregowanie { get; } = new();
        public Kalendarz Kalendarz { get; set; } = new();
        public FromTo Okres { get; set; }
        public Fraction Wymiar => Zaszeregowanie.Wymiar;
        public FromTo OkresZatrudnienia => Okres;
        public FromTo EfektywnyOkres => Okres;
    }

    public class Zaszeregowanie
    {
        public Currency Stawka { get; set; }
        public Fraction Wymiar { get; set; } = new(1, 1);
        public RodzajStawkiZaszeregowania RodzajStawki { get; set; }
        public TypStawkiZaszeregowania TypStawki { get; set; }

        /// <summary>The grade keeps one rate, so it is the rate on any day.</summary>
        public Currency AktualnaStawka(Date data) => Stawka;
    }

    public class Dodatek
    {
        public DodHistorie Historia { get; } = new();
    }

    public class DodHistorie : List<DodHistoria>
    {
        /// <summary>The record in force that day: the last one begun by then, else the first.</summary>
        public DodHistoria this[Date data] => this.LastOrDefault(h => h.Okres.From <= data) ?? this.FirstOrDefault();
    }

    public class DodHistoria
    {
        public FromTo Okres { get; set; }
        public Currency Podstawa { get; set; }
        public Time Czas { get; set; }
        public DefinicjaElementu Element { get; set; }
    }

    public class CzlonekRodziny
    {
        public Urodzenie Urodzony { get; } = new();
    }

    public class Urodzenie
    {
        public Date Data { get; set; }
    }
}
