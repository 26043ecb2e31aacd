/*
 * Builds the data that JobTests hands to the payroll calculations: a session, one employee with
 * history records, work days and zones, absences, allowances and pay elements. All of it hangs off
 * the one Session field, and Kalend and Place are looked up from it on each access. The
 * constructor must run first, because it registers the Praca zone and the first open-ended history
 * record; the helpers then add to the employee or to the modules. Definicja caches by name, so
 * Element, Dodatek and any test that sets a feature on a definition all share one object per name.
 */
using System.Collections.Generic;
using dorbenor.skladnikiplac.Utils.Enum;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Types;

namespace dorbenor.skladnikiplac.Tests
{
    /// <summary>
    /// Plays the host's part for a test: one session with the standard calendar, one employee and
    /// the May 2024 payslip (23 working days, 184 hours).
    /// </summary>
    internal class Host
    {
        /// <summary>
        /// Runs from 1 to 31 May 2024. The default rate of 5520 over May's 184 norm hours gives 30
        /// per hour, the figure most JobTests expectations start from.
        /// </summary>
        public static readonly FromTo Maj = FromTo.Month(new Date(2024, 5, 1));

        /// <summary>
        /// Kalend and Place resolve their modules from this session on every access, so the helpers
        /// always reach this Host's own modules.
        /// </summary>
        public readonly Session Session = new();
        public readonly Pracownik Pracownik;
        /// <summary>
        /// Default payslip for Element, dated on the last day of May.
        /// </summary>
        public readonly WyplataRow Wyplata = new() { Data = Maj.To };
        public readonly DefinicjaStrefy Praca = new() { Kod = "PRACA" };
        /// <summary>
        /// Repeated calls with one name return the same definition object, so a flag set on it
        /// reaches every element made from that name.
        /// </summary>
        private readonly Dictionary<string, DefinicjaElementu> definicje = new();

        public Host(decimal stawka = 5520m)
        {
            // The standard calendar is given Praca as its zone before the first history record
            // points at that calendar.
            Kalend.Kalendarze.Standard.Strefa = Praca;
            Kalend.DefinicjeStref.Add(Praca);
            Pracownik = new Pracownik { Session = Session };
            // This first record starts on 1 March 2019 and has no end. Historia only appends, so a
            // test that needs a second record first shortens this one's Aktualnosc.
            Historia(new FromTo(new Date(2019, 3, 1), Date.MaxValue), stawka);
        }

        public KalendModule Kalend => KalendModule.GetInstance(Session);
        public PlaceModule Place => StaticsPlaceModule.GetPlace(Session);

        public PracHistoria Historia(FromTo okres, decimal stawka)
        {
            // Every record is for a woman, and both its validity and its post use the same period;
            // the caller can still change Wymiar or Kalendarz on the returned record.
            var historia = new PracHistoria { Aktualnosc = okres, Plec = PłećOsoby.Kobieta };
            historia.Etat.Okres = okres;
            historia.Etat.Kalendarz = Kalend.Kalendarze.Standard;
            historia.Etat.Zaszeregowanie.Stawka = stawka;
            Pracownik.Historia.Add(historia);
            return historia;
        }

        public DefinicjaStrefy Strefa(string kod)
        {
            // Zones made here have CzasPracy set to false; the ZWP zone of JobTests is one of
            // them.
            var strefa = new DefinicjaStrefy { Kod = kod, CzasPracy = false };
            Kalend.DefinicjeStref.Add(strefa);
            return strefa;
        }

        /// <summary>
        /// Each tuple gives a zone, its start hour and its length in whole hours. For example,
        /// (h.Praca, 22, 8) starts at 22:00 and runs 8 hours, across midnight to 6:00. All zones of
        /// one call go on a single day.
        /// </summary>
        public void Dzien(Date data, params (DefinicjaStrefy definicja, int od, int godziny)[] strefy)
        {
            var dzien = new DzienPracy { Data = data };
            foreach (var (definicja, od, godziny) in strefy)
                dzien.Strefy.Add(new StrefaPracy { Definicja = definicja, Od = new Time(od, 0), Czas = new Time(godziny, 0) });
            Pracownik.DniPracy.Add(dzien);
        }

        public DefinicjaElementu Definicja(string nazwa)
        {
            if (!definicje.TryGetValue(nazwa, out var definicja))
                definicje[nazwa] = definicja = new DefinicjaElementu { Nazwa = nazwa, Algorytm = nazwa };
            return definicja;
        }

        /// <summary>An element on a payslip (the May one unless given), stored in the session when zapisany.</summary>
        public T Element<T>(string nazwa, FromTo okres, bool zapisany = true, WyplataRow wyplata = null) where T : WypElement, new()
        {
            var element = new T { Pracownik = Pracownik, Okres = okres, Definicja = Definicja(nazwa), Wyplata = wyplata ?? Wyplata };
            // With zapisany false the element stays out of Place.WypElementy but still points at
            // its payslip; JobTests builds its storno element this way.
            if (zapisany)
                Place.WypElementy.Add(element);
            return element;
        }

        public static WypSkladnik Skladnik(WypElement element, decimal wartosc = 0, int dni = 0)
        {
            // FromTo is a value, so the part keeps the element's period as it is at this moment;
            // changing element.Okres later does not move parts already made.
            var skladnik = new WypSkladnik { Okres = element.Okres, WartoscCy = wartosc, Dni = dni };
            element.Skladniki.Add(skladnik);
            return skladnik;
        }

        public Nieobecnosc Nieobecnosc(string nazwa, FromTo okres, TypNieobecnosci typ = TypNieobecnosci.Inna)
        {
            // Each call makes a new DefinicjaNieobecnosci, so two absences share a definition only
            // when one is given the other's, as JobTests does for a second employee.
            var nieobecnosc = new Nieobecnosc { Pracownik = Pracownik, Okres = okres, Definicja = new DefinicjaNieobecnosci { Nazwa = nazwa, Typ = typ } };
            Kalend.Nieobecnosci.Add(nieobecnosc);
            return nieobecnosc;
        }

        /// <summary>A maternity leave for a child, from the given day to the end of September.</summary>
        public Nieobecnosc Macierzynski(Date od, bool zDzieckiem = true)
        {
            // The leave ends on 30 September 2024 whatever od is. With zDzieckiem false,
            // CzlonekRodziny is left unset.
            var urlop = Nieobecnosc("Urlop macierzyński", new FromTo(od, new Date(2024, 9, 30)), TypNieobecnosci.UrlopZasilkowy);
            urlop.Macierzynski.Rozliczenie = RozliczenieUrlopuMacierzyńskiego.Macierzyński;
            if (zDzieckiem)
                urlop.CzlonekRodziny = new CzlonekRodziny();
            return urlop;
        }

        /// <summary>A stored allowance element of the leave, with its base and days.</summary>
        public WypElementNieobecność Zasilek(Nieobecnosc urlop, FromTo okres, decimal podstawa, decimal wartosc, int dni)
        {
            // The allowance gets its own payslip, dated on the last day of okres, rather than the
            // May payslip.
            var zasilek = Element<WypElementNieobecność>("Zasiłek macierzyński", okres, wyplata: new WyplataRow { Data = okres.To });
            zasilek.Nieobecność = urlop;
            // The base goes into Podstawa1 of the element's only part; wartosc and dni become that
            // part's amount and day count.
            Skladnik(zasilek, wartosc, dni).Podstawa1 = podstawa;
            return zasilek;
        }

        /// <summary>
        /// A May top-up: the leave from 20 May (or of the given month) cuts 2400 from the stored base salary, and its allowance
        /// of the given amount covers 12 days.
        /// </summary>
        public DopelnienieZasilkuDoStawkiZasadniczej Dopelnienie(decimal zasilek, out WypSkladnik skladnik, bool zDzieckiem = true, int odMiesiaca = 5)
        {
            // odMiesiaca moves only the start of the leave. The allowance still covers 20 to 31
            // May, which is 12 days, on a base of 6000.
            var urlop = Macierzynski(new Date(2024, odMiesiaca, 20), zDzieckiem);
            Zasilek(urlop, new FromTo(new Date(2024, 5, 20), Maj.To), 6000m, zasilek, 12);
            var zasadnicze = Element<WypElement>("Wynagrodzenie zasadnicze", Maj);
            Skladnik(zasadnicze, 5520m);
            // The base pay carries 5520 and a cut of -2400 tied to the leave. With an allowance of
            // 1800, the expected top-up is 2400 - 1800 = 600.
            var pomniejszenie = Skladnik(zasadnicze, -2400m);
            pomniejszenie.Rodzaj = RodzajSkładnikaWypłaty.DniWolneUrlopowe;
            pomniejszenie.Nieobecnosc = urlop;
            var element = Element<WypElement>("Dopełnienie zasiłku", Maj);
            // This empty part is what the calculator fills; the caller reads it through the out
            // parameter.
            skladnik = Skladnik(element);
            // The settlement kind, the leave name and the base pay element's name given here match
            // what was built above, and the employee is a woman.
            return new DopelnienieZasilkuDoStawkiZasadniczej(element, skladnik, [RozliczenieUrlopuMacierzyńskiego.Macierzyński],
                ["Urlop macierzyński"], "Wynagrodzenie zasadnicze") { PlecPracownika = Plec.Kobieta };
        }

        public DodHistoria Dodatek(string nazwa, decimal podstawa, FromTo okres, string cecha = null)
        {
            var dodatek = new Dodatek();
            // Every allowance record gets 10 hours in Czas, which is the time the overtime tests
            // expect back.
            dodatek.Historia.Add(new DodHistoria { Okres = okres, Podstawa = podstawa, Czas = new Time(10, 0), Element = Definicja(nazwa) });
            if (cecha != null)
                Definicja(nazwa).Features[cecha] = true;
            Pracownik.Dodatki.Add(dodatek);
            return dodatek.Historia[0];
        }
    }
}
