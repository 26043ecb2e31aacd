/*
 * Works out a monthly top-up for a family-care leave absence and writes a readable calculation
 * note onto the absence element. The public entry method stores the element's context in
 * per-thread static fields, and every helper reads those fields, so helpers only work after that
 * setup. It averages the last twelve months of pay: basic rates, monthly elements, the latest
 * yearly group and periodic elements. It then scales that average and the current month's fixed
 * pay to the leave days, and keeps the positive difference as the component value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace dorbenor.skladnikiplac;

using Soneta.Business;
using Soneta.Kasa.Extensions;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Tools.Bool;
using Soneta.Types;

public class WynagrodzenieUrlopRodzinnyOpiekun2
{
    /// <summary>
    /// The state is reset on every call and kept per thread, so calculations running at the same
    /// time on different threads do not overwrite each other's note and context.
    /// </summary>
    [System.ThreadStatic] private static StringBuilder _zapisObliczen;

    [System.ThreadStatic] private static PlaceModule _placeMod;
    [System.ThreadStatic] private static Pracownik _pracownik;
    [System.ThreadStatic] private static PracHistoria _pracHist;
    [System.ThreadStatic] private static Date _dataOdElem;
    [System.ThreadStatic] private static WypElement _element;

    /// <summary>
    /// Three windows come from the element's start date. For a start of 2024-05-10 they are
    /// 2023-01-01..2024-04-30 for yearly elements, 2023-04-01..2024-03-31 (quarter-aligned) for
    /// periodic elements, and 2023-05-01..2024-04-30 for monthly averages. The note builder is
    /// recreated before any helper appends to it.
    /// </summary>
    public static void WyliczWynagrodzenieUrlopRodzinnyOpiekun2(ref WypElementNieobecność element, ref WypSkladnik skladnik)
    {
        var guidElementyIgnorowane = new HashSet<string>
        {
            "00000000-0007-0002-0001-000000000000", "00000000-0007-0002-0002-000000000000"
        };
        _zapisObliczen = new StringBuilder("");

        _placeMod = element.Module;
        _pracownik = element.Pracownik;
        _pracHist = element.PracHistoria;
        _dataOdElem = element.Okres.From;
        _element = element;

        var ostatnieMiesiaceOdPoczatkuPoprzedniegoRoku = new FromTo(_dataOdElem.AddYears(-1).FirstDayYear(), _dataOdElem.FirstDayMonth().AddDays(-1));
        var ostatnieMiesiaceDoKwartalu = new FromTo(_dataOdElem.FirstDayQuarter().AddMonths(-12), _dataOdElem.FirstDayQuarter().AddDays(-1));
        var ostatnieMiesiaceDoMiesiaca = new FromTo(_dataOdElem.FirstDayMonth().AddMonths(-12), _dataOdElem.FirstDayMonth().AddDays(-1));


        var historieAktWymiaruEtatu = PobierzHistorieAktWymiar();
        // Only history with the current working-time fraction counts. The reference window is
        // where that employment overlaps the twelve months before the start month. No overlap
        // returns early, which leaves the component and note untouched.
        var okresZatrudnienia = OkresZatrudnienia(historieAktWymiaruEtatu);
        var okresrozliczeniowy = okresZatrudnienia * ostatnieMiesiaceDoMiesiaca;

        var sredniaZElemMies = 0m;
        var sredniaZElemOkrRoc = 0m;
        var sredniaZElemOkr = 0m;
        var sredniaZStawki = 0m;
        var sumaElementowStalych = 0m;

        if (okresrozliczeniowy == FromTo.Empty) return;

        var okresRozliczeniowyPelneMiesiace = okresrozliczeniowy.IsOneMonth ? okresrozliczeniowy.FullMonth : okresrozliczeniowy.FullEntireMonth;
        var lMies = okresRozliczeniowyPelneMiesiace.Months;


        sredniaZStawki = SredniaStawkaMiesieczna(historieAktWymiaruEtatu, okresRozliczeniowyPelneMiesiace);


        _zapisObliczen.AppendLine().Append("___ ELEMENTY MIESIĘCZNE ___");
        var miesIgnorowane = MiesiaceIgnorowane(okresRozliczeniowyPelneMiesiace);
        var elementyMies = PobierzElementyMiesieczne(okresRozliczeniowyPelneMiesiace, guidElementyIgnorowane, miesIgnorowane);
        // Ignored months lose their elements and leave the divisor too, so they do not count as
        // zero.
        var lMiesElem = lMies - miesIgnorowane.Count;
        if (elementyMies.Length != 0 && lMiesElem > 0)
        {
            var sumaElementowMies = SumaElementow(elementyMies);
            sredniaZElemMies = sumaElementowMies / lMiesElem;
            _zapisObliczen.AppendLine(SredniaLabel(lMiesElem, sredniaZElemMies));
        }
        
        // Yearly and periodic windows are cut to the current contract's employment period, not to
        // the span built from history above.
        var okresZatrudnieniaEtatu = _pracHist.Etat.OkresZatrudnienia;

        _zapisObliczen.AppendLine().Append("___ ELEMENTY ROCZNE ___");
        var elementyRoczne = PobierzElementyRoczne(ostatnieMiesiaceOdPoczatkuPoprzedniegoRoku * okresZatrudnieniaEtatu);
        if (elementyRoczne.Length != 0)
        {
            var okresElem = elementyRoczne.First().Okres;
            var rokElem = okresElem.From;
            // The divisor is the number of whole months of employment in the yearly element's
            // calendar year. For example, employment starting 2023-04-01 gives 9 for 2023. With no
            // whole month the elements add nothing.
            var miesRoczneEfektywne = (FromTo.Year(rokElem.Year) * okresZatrudnieniaEtatu).EntireMonths;
            var sumaElementowGrupaRocz = SumaElementow(elementyRoczne);

            sredniaZElemOkrRoc = miesRoczneEfektywne != 0 ? sumaElementowGrupaRocz / miesRoczneEfektywne : 0m;
            _zapisObliczen.AppendLine(SredniaLabel(miesRoczneEfektywne, sredniaZElemOkrRoc));
        }
        
        _zapisObliczen.AppendLine().Append("___ ELEMENTY Okresowe ___");
        var ostatnieMiesiaceDoKwartaluWZatrudnieniu = ostatnieMiesiaceDoKwartalu * okresZatrudnieniaEtatu;
        var elementyOkresowe = PobierzElementyOkresowe(ostatnieMiesiaceDoKwartaluWZatrudnieniu);
        if (elementyOkresowe.Length != 0)
        {
            // The divisor is the whole months of the quarter-aligned window within employment. If
            // elements exist but there is no whole month, they add nothing.
            var miesOkrEfektywne = ostatnieMiesiaceDoKwartaluWZatrudnieniu.EntireMonths;
            var sumaElementowOkrOkres = SumaElementow(elementyOkresowe);
            sredniaZElemOkr = miesOkrEfektywne != 0 ? sumaElementowOkrOkres / miesOkrEfektywne : 0m;
            _zapisObliczen.AppendLine(SredniaLabel(miesOkrEfektywne, sredniaZElemOkr));
        }
        
        
        _zapisObliczen.AppendLine().Append("___ ELEMENTY MIESIĘCZNE STAŁE ___");
        var elementyStale = PobierzElementyStale(element.Okres.FullMonth, guidElementyIgnorowane);
        if (elementyStale.Length != 0)
        {
            sumaElementowStalych = SumaElementow(elementyStale);
            _zapisObliczen.AppendLine($"Suma: {sumaElementowStalych}");
        }
        
        // The basic rate is taken for the leave month from the current history entry. An hourly
        // rate is therefore priced with that month's working-time norm.
        var stawkaZasadniczaWMiesiacuUrlopu =
            StawkaMiesieczna(_pracHist, element.Okres.FullMonth.From);
        _zapisObliczen.AppendLine().AppendLine($"Stawka zasadnicza na {element.Okres.FullMonth.From}: {stawkaZasadniczaWMiesiacuUrlopu}");
        

        skladnik.Dni = skladnik.Okres.Days;
        // The four averages add up to the twelve-month average monthly pay. Any part that found no
        // data stays zero.
        skladnik.Podstawa1 = sredniaZElemOkrRoc + sredniaZElemOkr + sredniaZElemMies + sredniaZStawki;

        // Both amounts are scaled to leave days over a 30-day month. For example, an average of
        // 6000 and 10 days gives 2000. A rate of 4500 plus 300 fixed gives 4800 * 10 / 30 = 1600,
        // so the value is 400. If the current pay is equal or higher, the value is zero.
        skladnik.Podstawa2 = skladnik.Podstawa1 * skladnik.Dni / 30;
        skladnik.Podstawa3 = (stawkaZasadniczaWMiesiacuUrlopu + sumaElementowStalych) * skladnik.Dni / 30;

        skladnik.WartoscCy = (Currency)(skladnik.Podstawa2 > skladnik.Podstawa3 ? skladnik.Podstawa2 - skladnik.Podstawa3 : DoubleCy.Zero).RoundCy();

        _zapisObliczen.AppendLine().AppendLine("**** PODSUMOWANIE ****")
            .AppendLine($"Dni urlopu: {skladnik.Dni}")
            .AppendLine($"Średnie miesięczne wynagrodzenie z 12 miesięcy: {skladnik.Podstawa1}")
            .AppendLine($"Średnie miesięczne wynagrodzenie z 12 miesięcy za dni urlopu: {skladnik.Podstawa2}")
            .AppendLine($"Stałe wynagrodzenie z aktualnego miesiąca za dni urlopu: {skladnik.Podstawa3}")
            .AppendLine(
                $"Różnica: {skladnik.Podstawa2} - {skladnik.Podstawa3} = {skladnik.Podstawa2 - skladnik.Podstawa3}")
            .AppendLine($"Wartość elementu: {skladnik.WartoscCy}");

        element.ZapisObliczen = _zapisObliczen.ToString();
    }


    /// <summary>
    /// Compares numerator and denominator separately against the current entry's fraction, and
    /// returns matching history entries in the order the employee history yields them.
    /// </summary>
    private static IEnumerable<PracHistoria> PobierzHistorieAktWymiar()
    {
        var aktWym = _pracHist.Etat.Zaszeregowanie.Wymiar;
        return _pracownik.Historia[e =>
            e.Etat.Zaszeregowanie.Wymiar.Num == aktWym.Num && e.Etat.Zaszeregowanie.Wymiar.Den == aktWym.Den].Cast<PracHistoria>();
    }

    /// <summary>
    /// Duplicate effective periods are removed before they are added together. The flattened set is
    /// then indexed by the element's start date, so only the merged span at that date is returned.
    /// </summary>
    private static FromTo OkresZatrudnienia(IEnumerable<PracHistoria> historie)
    {
        var okresyZatr = Periods.Empty;

        historie.Select(h => h.Etat.EfektywnyOkres).Distinct().ForEachElement(o => okresyZatr += o);
        return okresyZatr.ToFlat()[_dataOdElem];
    }

    /// <summary>
    /// For an hourly rate the month's norm hours turn it into a monthly amount, for example 30 per
    /// hour over 168 norm hours gives 5040. Any other rate kind is returned unchanged.
    /// </summary>
    private static decimal StawkaMiesieczna(PracHistoria hist, Date data)
    {
        var stawka = hist.Etat.Zaszeregowanie.Stawka.Value;
        return hist.Etat.Zaszeregowanie.RodzajStawki == RodzajStawkiZaszeregowania.Godzinowa
            ? stawka * (decimal)_pracownik.Czasy.Norma(FromTo.Month(data)).Czas.TotalHours
            : stawka;
    }

    /// <summary>
    /// Each distinct calendar month of the window is priced from the first matching history entry
    /// whose validity holds the month's first day. The sum is then divided by the count of distinct
    /// months.
    /// </summary>
    private static decimal SredniaStawkaMiesieczna(IEnumerable<PracHistoria> historie, FromTo okres)
    {
        _zapisObliczen.AppendLine($"___ STAWKI MIESIĘCZNE ___ z okresu {okres}");

        var months = okres.Select(FromTo.Month).Distinct();
        var sumaStawek = 0m;

        foreach (var m in months)
        {
            var data = m.From;
            var h = historie.FirstOrDefault(h => h.Aktualnosc.Contains(data));
            if (h == null) continue;
            var stawka = StawkaMiesieczna(h, data);
            sumaStawek += stawka;

            _zapisObliczen.AppendLine($"{m.ToYearMonth()} ({data}): {stawka}");
        }

        var lMies = months.Count();

        var srednia = sumaStawek / lMies;
        _zapisObliczen.AppendLine().AppendLine(SredniaLabel(lMies, srednia));
        return srednia;
    }
    
    /// <summary>
    /// With wgDaty the element's date must fall inside the window. Otherwise the element's whole
    /// period must lie inside it. Both ways also require a definition that counts toward the
    /// maternity-benefit base and an accrual period whose month count is one of the given values.
    /// Rows are read from the stored elements indexed by employee.
    /// </summary>
    private static SubTable<WypElement> PobierzElementy(FromTo okres, bool wgDaty, params object[] iloscMiesOkrNalicz)
    {
        _zapisObliczen.AppendLine($" z okresu: {okres}, {(wgDaty ? "wg. daty" : "wg. okresu")}");
        RowCondition warunek = wgDaty
            ? new FieldCondition.Contain("Data", okres)
            : new FieldCondition.GreaterEqual("Okres.From", okres.From) &
              new FieldCondition.LessEqual("Okres.To", okres.To);

        warunek &=
            new FieldCondition.Equal("Definicja.Nieobecnosci.ZasilkiPracownicy.Macierzynskich", true) &
            new FieldCondition.In("Definicja.OkresNaliczania.Ilosc", iloscMiesOkrNalicz);

        return _placeMod.WypElementy.WgPracownik[_pracownik][warunek];
    }
    
    /// <summary>
    /// Runs the same filters over the payroll that holds the current element. Its elements can then
    /// be merged with the stored ones.
    /// </summary>
    private static WypElement[] PobierzElementyLokalnie(FromTo okres, params object[] iloscMiesOkrNalicz)
    {
        return _element.Wyplata.Elementy
            .Where(e => okres.Contains(e.Okres) && e.Definicja.Nieobecnosci.ZasilkiPracownicy.Macierzynskich &&
                        iloscMiesOkrNalicz.Contains(e.Definicja.OkresNaliczania.Ilosc)).ToArray();
    }

    /// <summary>
    /// Accrual periods of 0 or 1 month within the leave month. Stored and current-payroll elements
    /// are united, which drops repeats. Only component-sourced elements whose benefit base type is
    /// salary are kept, minus the excluded definitions.
    /// </summary>
    private static WypElement[] PobierzElementyStale(FromTo okres, HashSet<string> guidElementyIgnorowane)
    {
        return PobierzElementy(okres, false, 0, 1).Union(PobierzElementyLokalnie(okres, 0, 1))
            .Where(e =>
                !guidElementyIgnorowane.Contains(e.Definicja.Guid.ToString()) &&
                e.RodzajZrodla == RodzajŹródłaWypłaty.Składnik &&
                e.Definicja.Nieobecnosci.ZasilkiPracownicy.Typ == TypPodstawyZasilku.Wynagrodzenie_GsW).ToArray();
    }

    /// <summary>
    /// An element is dropped when the month of its date is an ignored month. This keeps the sum in
    /// step with the reduced divisor in the caller.
    /// </summary>
    private static WypElement[] PobierzElementyMiesieczne(FromTo okres, HashSet<string> guidElementyIgnorowane, HashSet<YearMonth> miesIgnorowane)
    {
        return PobierzElementy(okres, false, 0, 1).Where(e =>
            !guidElementyIgnorowane.Contains(e.Definicja.Guid.ToString()) &&
            !miesIgnorowane.Contains(new YearMonth(e.Data))).ToArray();
    }

    private static WypElement[] PobierzElementyOkresowe(FromTo okres)
    {
        // Accrual periods of two to eleven months count as periodic. Twelve-month elements are
        // handled separately by date.
        return PobierzElementy(okres, false, 2, 3, 4, 5, 6, 7, 8, 9, 10,  11).ToArray();
    }

    /// <summary>
    /// Yearly elements are grouped by the year their period starts. Only the last group in query
    /// order is used, and an empty array comes back when none match.
    /// </summary>
    private static WypElement[] PobierzElementyRoczne(FromTo okres)
    {
        var group = PobierzElementy(okres, true, 12)
            .GroupBy(e => e.Okres.From.Year)
            .LastOrDefault();

        return group?.ToArray() ?? [];
    }

    /// <summary>
    /// A month is ignored when absence days of the listed types on working days exceed half its
    /// working days. For example, with 21 working days, 11 absent days (11 &gt; 10.5) exclude it
    /// but 10 do not. Months without any working day are never ignored.
    /// </summary>
    private static HashSet<YearMonth> MiesiaceIgnorowane(FromTo okresWszystkieMies)
    {
        var typyNieobecnosci = new HashSet<TypNieobecnosci>
        {
            TypNieobecnosci.UrlopZasilkowy,
            TypNieobecnosci.UrlopOjcowski,
            TypNieobecnosci.UrlopRodzicielski5,
            TypNieobecnosci.Zwolnienie_chorobowe
        };

        var miesiaceIgnorowane = new HashSet<YearMonth>();
        var dniPracyWgMies = DniPracyWgMies(okresWszystkieMies);

        foreach (var m in okresWszystkieMies.Select(FromTo.Month).Distinct())
        {
            var ym = m.ToYearMonth();

            if (!dniPracyWgMies.ContainsKey(ym)) continue;

            var hDniPracyWMies = dniPracyWgMies[ym];
            var liczbaDniPracyWMies = (double)hDniPracyWMies.Count();

            // Only absence days that fall on that month's working days are counted, so weekends
            // and holidays inside an absence do not push the month over the threshold.
            var liczbaDniNieobecnosci = _pracownik.Czasy.KalkPracy.Nieobecnosci(m, true)
                .Cast<OkresNieobecności>()
                .Select(on => (Nieobecnosc)on)
                .Where(n => typyNieobecnosci.Contains(n.Definicja.Typ))
                .SelectMany(n => n.Okres)
                .Where(hDniPracyWMies.Contains).Count();

            if (liczbaDniNieobecnosci > liczbaDniPracyWMies / 2)
            {
                miesiaceIgnorowane.Add(ym);
            }
        }

        return miesiaceIgnorowane;
    }

    private static Dictionary<YearMonth, HashSet<Date>> DniPracyWgMies(FromTo okres)
    {
        var kalkPracy = _pracownik.Czasy.KalkPracy;
        // The work calendar is loaded for the whole window once, before the per-day lookups below.
        kalkPracy.LoadOkres(okres);

        return okres.Where(d => kalkPracy[d].Definicja.Typ == TypDnia.Praca).GroupBy(d => d.ToYearMonth())
            .ToDictionary(m => m.Key, d => d.ToHashSet());
    }

    /// <summary>
    /// The amount depends on the benefit base type. A fixed-value type contributes nothing and a
    /// gross type contributes the element value. Any other type uses the value for supplements, the
    /// main component's first base when present, and zero otherwise.
    /// </summary>
    public static decimal KwotaElementu(WypElement element)
    {
        var kwota = element.Definicja.Nieobecnosci.ZasilkiPracownicy.Typ switch
        {
            TypPodstawyZasilku.Wartosc => decimal.Zero,
            TypPodstawyZasilku.Brutto => element.Wartosc,
            _ => element.RodzajZrodla == RodzajŹródłaWypłaty.Dodatek
                ? element.Wartosc
                : element.SkładnikGłówny != null
                    ? (decimal)element.SkładnikGłówny.Podstawa1.Value
                    : decimal.Zero
        };

        return kwota;
    }

    /// <summary>
    /// Each element's amount is written to the note as it is added. A blank line after the list
    /// separates it from the average that follows.
    /// </summary>
    private static decimal SumaElementow(WypElement[] elementy)
    {
        var suma = 0m;

        foreach (var e in elementy)
        {
            var kwota = KwotaElementu(e);
            suma += kwota;
            _zapisObliczen.AppendLine($"{e}: {kwota}");
        }

        _zapisObliczen.AppendLine();
        return suma;
    }

    private static string SredniaLabel(int lMies, decimal srednia) => $"Średnia z {lMies} miesięcy: {srednia}";
}
