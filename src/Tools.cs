/*
 * Provides helpers for payroll components. They decide whether a payslip element is active, turn
 * monthly grade rates or supplied amounts into hourly bases using working-time norms, and sum
 * allowance bases selected by a feature. They also map a period to the closing month of its
 * settlement period and fetch absences and payslip elements for an employee. GetOkres picks the
 * period that PodstawaNormaKodeksowa and PodstawaNormaKodeksowaZkwoty measure their norm over.
 * ZasilkiUrlopow filters absence elements through SprawdzZasilek, and ElementyWyplatyAktywne
 * narrows ElementyWyplaty with JestAktywny.
 */
using Soneta.Business;
using Soneta.Kalend;
using Soneta.Kadry;
using Soneta.Kasa;
using Soneta.Place;
using Soneta.Types;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace dorbenor.skladnikiplac
{
    public static class Tools
    {
        /// <summary>
        /// True only when the element is neither storno nor contra-storno and is not flagged
        /// Korygowany; ElementyWyplatyAktywne relies on this to drop reversed or corrected entries.
        /// </summary>
        public static bool JestAktywny(this WypElement e)
        {
            return e.StanStorna != StanStornaElementu.Kontrastorno &&
                    e.StanStorna != StanStornaElementu.Storno && !e.Korygowany;
        }
        /// <summary>
        /// Returns an hourly rate from the grade in the employee's history at data. Minimal-type
        /// grades delegate to the library's lowest hourly pay. Proportional grades return the
        /// stored amount unchanged. Lump-sum and normative grades divide the monthly amount by that
        /// month's hour norm for the grade's Wymiar. normatywna selects the calendar norm from
        /// KalkulatorKodeksowy instead of the employee's plan calculator; any other rate kind
        /// throws.
        /// </summary>
        internal static DoubleCy StawkaZaszeregowania1H(Pracownik pracownik, Date data, bool normatywna = false)
        {
            PracHistoria pracHistoria = pracownik[data];
            Zaszeregowanie zaszeregowanie = pracHistoria.Etat.Zaszeregowanie;

            if (zaszeregowanie.TypStawki == TypStawkiZaszeregowania.Minimalne)
                return Soneta.Place.AlgorytmyPłacowe.NajniższeWynagrodzenie1h(pracownik, data, normatywna);

            Currency kwota = zaszeregowanie.AktualnaStawka(data);
            switch (zaszeregowanie.RodzajStawki)
            {
                case RodzajStawkiZaszeregowania.Proporcjonalna:
                    return kwota;
                case RodzajStawkiZaszeregowania.Zryczałtowana:
                case RodzajStawkiZaszeregowania.Normatywna:
                    // A zero lump-sum amount is replaced by a configured minimum for data:
                    // MinimalnyDochódDeklarowany when the owner's ZUS base reduction kind is
                    // Dochody, otherwise MinimalnyDochódRozpDział.
                    if (zaszeregowanie.RodzajStawki == RodzajStawkiZaszeregowania.Zryczałtowana && kwota == decimal.Zero)
                    {
                        PlaceModule instance = PlaceModule.GetInstance(pracownik);
                        kwota = pracHistoria.Wlasciciel.RodzajObnizeniaPodstawyZUS == RodzajeObnizeniaPodstawZUS.Dochody ? (Currency)instance.Config.Wynagrodzenia.MinimalnyDochódDeklarowany[data] : (Currency)instance.Config.Wynagrodzenia.MinimalnyDochódRozpDział[data];
                    }
                    // The norm always covers the whole calendar month of data, so a mid-month date
                    // still divides by the full month, e.g. an amount of 4000 over a 160-hour norm
                    // gives 25 per hour.
                    YearMonth month = new(data.Year, data.Month);
                    Time normaKodeksowa = normatywna
                                        ? Soneta.Kalend.KalkulatorKodeksowy.NormaWym(zaszeregowanie.Wymiar, pracHistoria.Etat.Kalendarz.NormaDobowa, month).Czas
                                        : (Time)pracownik.Czasy.KalkPlanu.NormaKodeksowaWym(zaszeregowanie.Wymiar, pracHistoria.Etat.Kalendarz.NormaDobowa, month).Czas;
                    // przeliczanie kwoty miesięcznej na świadczenie godzinowe
                    return kwota / normaKodeksowa;
                default:
                    throw new UnexpectedValueException(zaszeregowanie, "RodzajStawki");
            }
        }

        /// <summary>
        /// Sums Podstawa of every allowance of the employee whose history record at okres.To spans
        /// the whole of okres and whose element has an algorithm and the feature WliczajDoPostawy
        /// set to true; with no matches the result is zero.
        /// </summary>
        public static DoubleCy DodatekDoPostawy(FromTo okres, Pracownik pracownik)
        {
            Soneta.Kadry.Dodatek[] dodatki = pracownik.Dodatki.Cast<Soneta.Kadry.Dodatek>().ToArray();

            Currency suma = Currency.Zero;
            foreach (Soneta.Kadry.Dodatek item in dodatki)
            {
                // The record is read at the period end and must contain the entire period, so an
                // allowance that starts after okres.From is not counted.
                if (item.Historia[okres.To].Okres.Contains(okres))
                {
                    if (item.Historia[okres.To]?.Element?.Algorytm != null && item.Historia[okres.To].Element.Features.GetBool("WliczajDoPostawy") == true)
                    {
                        suma += item.Historia[okres.To].Podstawa;
                    }
                }
            }

            return new DoubleCy(suma);
        }

        /// <summary>
        /// Same selection and summing as DodatekDoPostawy, differing only in the feature checked,
        /// WliczajDoPodstawyDodatek.
        /// </summary>
        public static DoubleCy DodatekDoPostawyDodatek(FromTo okres, Pracownik pracownik)
        {
            Soneta.Kadry.Dodatek[] dodatki = pracownik.Dodatki.Cast<Soneta.Kadry.Dodatek>().ToArray();

            Currency suma = Currency.Zero;
            foreach (Soneta.Kadry.Dodatek item in dodatki)
            {
                if (item.Historia[okres.To].Okres.Contains(okres))
                {
                    if (item.Historia[okres.To]?.Element?.Algorytm != null && item.Historia[okres.To].Element.Features.GetBool("WliczajDoPodstawyDodatek") == true)
                    {
                        suma += item.Historia[okres.To].Podstawa;
                    }
                }
            }

            return new DoubleCy(suma);
        }

        /// <summary>
        /// Builds an hourly base from the grade's stored rate. The period comes from GetOkres; if
        /// the employment period does not contain its end, the month of the employment end is used
        /// instead. Light or moderate disability divides by NormaWym for the employment fraction.
        /// Otherwise the full code norm hours are multiplied by Wymiar before dividing. A zero norm
        /// returns zero instead of dividing.
        /// </summary>
        internal static DoubleCy PodstawaNormaKodeksowa(WypElement element, TypRozliczenia typRozliczenia = TypRozliczenia.Brak)
        {
            Soneta.Kadry.Pracownik pracownik = element.Pracownik;
            Soneta.Kadry.PracHistoria ph;
            FromTo okres;

            // History at the element's period end supplies the disability degree, employment
            // fraction, calendar and the fallback end date.
            ph = pracownik[element.Okres.To];

            okres = GetOkres(element.Okres, typRozliczenia);

            if (!ph.Etat.Okres.Contains(okres.To))
            {
                okres = ph.Etat.Okres.To.ToYearMonth();
            }

            // The rate is taken from history at the possibly moved period end, which can differ
            // from ph when the employment fallback applied.
            var stawkaPrac = element.Pracownik[okres.To].Etat.Zaszeregowanie.Stawka;
            double stawkaBase;

            // The rate is converted to double by formatting and parsing with the same current
            // culture, so the text round-trips.
            stawkaBase = double.Parse(stawkaPrac.Value
            .ToString(CultureInfo.CurrentCulture));

            if (ph.StopienNiepelnosp.Stopien == StNiepełnosprawności.Lekkiego
                || ph.StopienNiepelnosp.Stopien == StNiepełnosprawności.Umiarkowanego)
            {
                // NormaWym already receives the employment fraction, which is why this branch does
                // not multiply by Wymiar again.
                var normaKalendarzowa = KalkulatorKodeksowy.NormaWym(ph.Etat.Wymiar, ph.Etat.Kalendarz.NormaDobowa, okres);

                if (normaKalendarzowa.Czas == Time.Zero)
                    return DoubleCy.Zero;

                return new DoubleCy(stawkaBase / normaKalendarzowa.Czas.TotalHours);
            }

            var normaKodeksowa = KalkulatorKodeksowy.Norma(okres);

            if (normaKodeksowa.Czas == Time.Zero)
                return DoubleCy.Zero;
            // Wymiar here comes from history at the element's period end, not the adjusted period;
            // e.g. a rate of 5000 with a 168-hour norm and half-time Wymiar gives 5000 / 84 ≈
            // 59.52.
            return new DoubleCy(stawkaBase / (normaKodeksowa.Czas.TotalHours * (double)pracownik[element.Okres.To].Etat.Wymiar));

        }

        /// <summary>
        /// Returns the closing month of the settlement period that contains okres.To: OpcjaI splits
        /// the year into halves and OpcjaII into quarters. For example, under OpcjaII a period
        /// ending in May lies in the April–June quarter and yields June of that year.
        /// </summary>
        public static FromTo GetOkres(FromTo okres, TypRozliczenia typRozliczenia)
        {

            if (typRozliczenia == TypRozliczenia.OpcjaI)
            {
                FromTo pierwszyOkres = new(new Date(okres.To.Year, 1, 1), new Date(okres.To.Year, 6, 30));

                FromTo drugiOkres = new(new Date(okres.To.Year, 7, 1), new Date(okres.To.Year, 12, 31));

                if (pierwszyOkres.Contains(okres.To))
                {
                    return pierwszyOkres.To.ToYearMonth();

                }
                else if (drugiOkres.Contains(okres.To))
                {
                    return drugiOkres.To.ToYearMonth();

                }
            }
            else if (typRozliczenia == TypRozliczenia.OpcjaII)
            {
                FromTo pierwszyOkres = new(new Date(okres.To.Year, 1, 1), new Date(okres.To.Year, 3, 31));

                FromTo drugiOkres = new(new Date(okres.To.Year, 4, 1), new Date(okres.To.Year, 6, 30));

                FromTo trzeciOkres = new(new Date(okres.To.Year, 7, 1), new Date(okres.To.Year, 9, 30));

                FromTo czwartyOkres = new(new Date(okres.To.Year, 10, 1), new Date(okres.To.Year, 12, 31));

                if (pierwszyOkres.Contains(okres.To))
                {
                    return pierwszyOkres.To.ToYearMonth();

                }
                else if (drugiOkres.Contains(okres.To))
                {
                    return drugiOkres.To.ToYearMonth();

                }
                else if (trzeciOkres.Contains(okres.To))
                {
                    return trzeciOkres.To.ToYearMonth();
                }
                else if (czwartyOkres.Contains(okres.To))
                {
                    return czwartyOkres.To.ToYearMonth();
                }



            }

            // Reached for Brak and any other type; the half-year and quarter ranges cover every
            // day of the year, so both options always return earlier.
            return okres.ToYearMonth();
        }

        /// <summary>
        /// Applies exactly the period, fallback, disability and zero-norm rules of
        /// PodstawaNormaKodeksowa, but divides the given stawka instead of the grade rate.
        /// </summary>
        internal static DoubleCy PodstawaNormaKodeksowaZkwoty(double stawka, WypElement element, TypRozliczenia typRozliczenia = TypRozliczenia.Brak)
        {
            Soneta.Kadry.Pracownik pracownik = element.Pracownik;
            Soneta.Kadry.PracHistoria ph;
            FromTo okres;

            ph = pracownik[element.Okres.To];

            okres = GetOkres(element.Okres, typRozliczenia);

            if (!ph.Etat.Okres.Contains(okres.To))
            {
                okres = ph.Etat.Okres.To.ToYearMonth();
            }

            if (ph.StopienNiepelnosp.Stopien == StNiepełnosprawności.Lekkiego
                || ph.StopienNiepelnosp.Stopien == StNiepełnosprawności.Umiarkowanego)
            {
                var normaKalendarzowa = KalkulatorKodeksowy.NormaWym(ph.Etat.Wymiar, ph.Etat.Kalendarz.NormaDobowa, okres);

                if (normaKalendarzowa.Czas == Time.Zero)
                    return DoubleCy.Zero;

                return new DoubleCy(stawka / normaKalendarzowa.Czas.TotalHours);
            }
            var normaKodeksowa = KalkulatorKodeksowy.Norma(okres);

            if (normaKodeksowa.Czas == Time.Zero)
                return DoubleCy.Zero;
            return new DoubleCy(stawka / (normaKodeksowa.Czas.TotalHours * (double)pracownik[element.Okres.To].Etat.Wymiar));

        }

        /// <summary>
        /// Each filter is applied only when its array is given; a null array contributes
        /// RowCondition.Empty. The two filters are joined with |, and the result is joined with
        /// &amp; to the employee match and period overlap. The query runs on the WgDefinicja
        /// absence index and is projected lazily to absences.
        /// </summary>
        public static IEnumerable<Soneta.Kalend.Nieobecnosc> NieobecnosciPracownika(Pracownik pracownik, FromTo okres, object[] rozliczeniaUrlopow = null, object[] nazwyDefNieob = null)
        {
            var warunkiDefinicji = (nazwyDefNieob != null ? new FieldCondition.In("Definicja.Nazwa", nazwyDefNieob) : RowCondition.Empty)
                           | (rozliczeniaUrlopow != null ? new FieldCondition.In("Nieobecnosc.Macierzynski.Rozliczenie", rozliczeniaUrlopow) : RowCondition.Empty);
            var warunkidlaOkresu = new FieldCondition.Equal("Pracownik", pracownik) & RowCondition.IsIntersected("Okres", okres);
            var idx = StaticsKalendModule.GetKalend(pracownik.Session).NieobecnosciIdx.WgDefinicja;
            var idxs = idx[warunkiDefinicji & warunkidlaOkresu];
            return idxs.Select(nidx => nidx.Nieobecnosc);
        }

        /// <summary>
        /// Returns null, not an empty sequence, when urlopy is null. Otherwise it keeps absences
        /// overlapping okres with inclusive bounds, flattens them to their elements and filters
        /// those lazily with SprawdzZasilek.
        /// </summary>
        public static IEnumerable<Soneta.Place.WypElement> ZasilkiUrlopow(FromTo okres, IEnumerable<Soneta.Kalend.Nieobecnosc> urlopy
                                                                          , HashSet<Soneta.Kalend.RozliczenieUrlopuMacierzyńskiego> rozliczeniaUrlopow = null
                                                                          , HashSet<string> nazwyDefNieob = null)
        {
            if (urlopy != null)
                return urlopy
                        .Where(u => u.Okres.From <= okres.To && u.Okres.To >= okres.From) // Nieobecności nachodzące na nasz okres
                        .SelectMany(u => u.Elementy)                                        // Elementy nieobecności
                        .Where(e => SprawdzZasilek(e, okres, rozliczeniaUrlopow, nazwyDefNieob));
            return null;
        }

        /// <summary>
        /// An element passes only when its period lies wholly inside okres, it is neither storno
        /// nor contra-storno, and it matches a given settlement set or definition-name set; the
        /// answer is then !Korygowany. Both casts need a WypElementNieobecność, and with both sets
        /// null every element is rejected.
        /// </summary>
        private static bool SprawdzZasilek(WypElement e, FromTo okres, HashSet<RozliczenieUrlopuMacierzyńskiego> rozliczeniaUrlopow, HashSet<string> nazwyDefNieob)
        {
            if (e.Okres.From >= okres.From &&
                e.Okres.To <= okres.To &&
                e.StanStorna != StanStornaElementu.Storno &&
                e.StanStorna != StanStornaElementu.Kontrastorno)
            {
                if ((rozliczeniaUrlopow != null && rozliczeniaUrlopow.Contains(((WypElementNieobecność)e).Nieobecność.Macierzynski.Rozliczenie))
                    || (nazwyDefNieob != null && nazwyDefNieob.Contains(((WypElementNieobecność)e).Nieobecność.Definicja.Nazwa)))
                    return !e.Korygowany;
            }
            return false;
        }

        /// <summary>
        /// Collects elements whose definition name is in nazwyDefElem and whose employee matches
        /// from two sources: the stored WgDaty index and the in-memory elements of element.Wyplata.
        /// WgDatyWyplaty matches the payout date against okres, while any other mode matches period
        /// overlap. Union drops elements found in both under default equality.
        /// </summary>
        public static IEnumerable<WypElement> ElementyWyplaty(WypElement element, FromTo okres, HashSet<string> nazwyDefElem, Utils.Enum.TypFiltra typFiltra = Utils.Enum.TypFiltra.WgOkresu)
        {
            RowCondition warunek = new FieldCondition.In("Definicja.Nazwa", nazwyDefElem.Cast<object>().ToArray())
                                 & new FieldCondition.Equal("Pracownik", element.Pracownik)
                                 & (typFiltra == Utils.Enum.TypFiltra.WgDatyWyplaty ? RowCondition.ContainsIn("Data", okres) : RowCondition.IsIntersected("Okres", okres));

            WypElement[] elementy = StaticsPlaceModule.GetPlace(element.Session).WypElementy.WgDaty[warunek].ToArray();
            WypElement[] elementyWyplaty = element.Wyplata.Elementy.ToArray()
                .Where(e => (typFiltra == Utils.Enum.TypFiltra.WgDatyWyplaty ? okres.Contains(e.Wyplata.Data) : okres.IsIntersected(e.Okres))
                            && nazwyDefElem.Contains(e.Definicja.Nazwa)
                            && e.Pracownik == element.Pracownik).ToArray();

            return elementy.Union(elementyWyplaty);
        }

        /// <summary>
        /// Materialises only the elements that JestAktywny accepts.
        /// </summary>
        public static WypElement[] ElementyWyplatyAktywne(WypElement element, FromTo okres, HashSet<string> nazwyDefElem, Utils.Enum.TypFiltra typFiltra = Utils.Enum.TypFiltra.WgOkresu)
        {
            return ElementyWyplaty(element, okres, nazwyDefElem, typFiltra)
                .Where(e => e.JestAktywny())
                .ToArray();
        }

    }
}
