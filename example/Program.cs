// Plays the host payroll system's part: sets up one session through the stand-in's types and calls
// each calculator of src/ once, as a payroll element's algorithm would, printing what it filled.
using System;
using System.Collections.Generic;
using System.Linq;
using dorbenor.skladnikiplac;
using dorbenor.skladnikiplac.Utils.Enum;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Runtime.Database.Business.TblCodeFiles;
using Soneta.Types;

// Session.Module<T> creates one module per type on first use and returns the same one afterwards.
// The calendar and payroll modules fetched here are therefore the ones every element and absence
// of this session reaches through Pracownik.Session.
var session = new Session();
var kalend = KalendModule.GetInstance(session);
var place = StaticsPlaceModule.GetPlace(session);
// CzasPracy keeps its default of true, so recorded time in this zone counts as time worked.
var praca = new DefinicjaStrefy { Kod = "PRACA" };
// With CzasPracy false, DzienPracy.Czas leaves this zone's hours out of a recorded day's time
// worked.
var zwp = new DefinicjaStrefy { Kod = "ZWP", CzasPracy = false };
kalend.DefinicjeStref.AddRange([praca, zwp, new DefinicjaStrefy { Kod = "ONG", CzasPracy = false }, new DefinicjaStrefy { Kod = "PN", CzasPracy = false }]);
// Each planned working day then holds a single PRACA zone of 8 hours from 8:00, matching the zone
// used in the recorded days.
kalend.Kalendarze.Standard.Strefa = praca;

var maj = FromTo.Month(new Date(2024, 5, 1));
var pracownik = new Pracownik { Session = session };
// The record is open-ended, so Pracownik[data] returns it for every day of 2024.
var historia = new PracHistoria { Aktualnosc = new FromTo(new Date(2019, 3, 1), Date.MaxValue), Plec = PłećOsoby.Kobieta };
// In the stub, the contract period also serves as OkresZatrudnienia and EfektywnyOkres.
historia.Etat.Okres = historia.Aktualnosc;
historia.Etat.Kalendarz = kalend.Kalendarze.Standard;
historia.Etat.Zaszeregowanie.Stawka = 6000m;
pracownik.Historia.Add(historia);
pracownik.Features["WorkStart"] = new Date(2019, 3, 1);
pracownik.Features["Transportation allowance"] = new Historia<object> { { new Date(2019, 3, 1), 300m } };

// Recorded days: a night shift, a second shift and a day with a private exit.
pracownik.DniPracy.Add(Dzien(new Date(2024, 5, 6), (praca, new Time(22, 0), new Time(8, 0))));
// The tuple is (zone, start, length), so this is 14:00 for 8 hours.
pracownik.DniPracy.Add(Dzien(new Date(2024, 5, 7), (praca, new Time(14, 0), new Time(8, 0))));
// Only the 6 PRACA hours count on 8 May, against a plan of 8. CzasPracyWorker.Odchylka.Minus gets
// 2 hours here. Plus gets 2 hours from the 10-hour shift on 6 May.
pracownik.DniPracy.Add(Dzien(new Date(2024, 5, 8), (praca, new Time(8, 0), new Time(6, 0)), (zwp, new Time(14, 0), new Time(2, 0))));

// Definicja fills this map on first use, so every element or allowance with the same name shares
// one definition and its features.
var definicje = new Dictionary<string, DefinicjaElementu>();
// Gives the overtime allowance a base of 400 and a time of 10 hours, from 1 January 2024.
var nadgodziny = Dodatek("Nadgodziny", 400m, new Time(10, 0), "WliczajDoPostawy");
var zdalna = Dodatek("Praca zdalna", 250m, Time.Zero, "WliczajDoPodstawyDodatek");
Definicja("Premia").Nieobecnosci.ZasilkiPracownicy.Typ = TypPodstawyZasilku.Wynagrodzenie_GsW;
Definicja("Premia").Nieobecnosci.ZasilkiPracownicy.Macierzynskich = true;

// A bonus in each of three earlier months, on their own payslips.
foreach (var miesiac in new[] { 1, 2, 3 })
{
    var okres = FromTo.Month(new Date(2024, miesiac, 1));
    // Each bonus is stored on its own payslip dated the month's last day. These are the first
    // stored elements, so place.WypElementy[0] is January's bonus.
    var premia = Element<WypElement>("Premia", okres, new WyplataRow { Data = okres.To });
    premia.RodzajZrodla = RodzajŹródłaWypłaty.Dodatek;
    Skladnik(premia).WartoscCy = 1200m;
}

// A maternity leave from 20 May for a child, its allowance, and a family leave earlier in May.
var dziecko = new CzlonekRodziny();
// The birth date is the same day as the start of the maternity leave below.
dziecko.Urodzony.Data = new Date(2024, 5, 20);
// Czas stays zero, so the absence counts as whole-day and KalkulatorPracy.Nieobecnosci returns it
// without part-day filtering.
var macierzynski = Nieobecnosc("Urlop macierzyński", new FromTo(new Date(2024, 5, 20), new Date(2024, 9, 30)));
macierzynski.Macierzynski.Rozliczenie = RozliczenieUrlopuMacierzyńskiego.Macierzyński;
macierzynski.CzlonekRodziny = dziecko;
// 13 to 17 May 2024 runs Monday to Friday, five working days in the stub's calendar.
var opiekunczy = Nieobecnosc("Urlop opiekuńczy", new FromTo(new Date(2024, 5, 13), new Date(2024, 5, 17)));

// All May elements share this payslip, so they land in one Elementy list.
var wyplata = new WyplataRow { Data = maj.To };
var zasilek = Element<WypElementNieobecność>("Zasiłek macierzyński", new FromTo(new Date(2024, 5, 20), maj.To), wyplata);
// Linking the leave lets Nieobecnosc.Elementy find this stored element among the allowance
// elements.
zasilek.Nieobecność = macierzynski;
// The next line sets a base of 6000, 12 days (20 to 31 May) and a value of 2400 on this first
// component.
var skladnikZasilku = Skladnik(zasilek);
(skladnikZasilku.Podstawa1, skladnikZasilku.Dni, skladnikZasilku.WartoscCy) = (6000m, 12, 2400m);

// The base salary with its leave-day reduction, stored; a reversed bonus only on the payslip.
var zasadnicze = Element<WypElement>("Wynagrodzenie zasadnicze", maj, wyplata);
(Skladnik(zasadnicze).Podstawa1, zasadnicze.SkładnikGłówny.WartoscCy) = (6000m, 6000m);
// A second component of the base salary. The tuple assignment before it created the first one and
// then set its value through SkładnikGłówny, which is always the first component.
var pomniejszenie = Skladnik(zasadnicze);
(pomniejszenie.Rodzaj, pomniejszenie.Nieobecnosc, pomniejszenie.WartoscCy) = (RodzajSkładnikaWypłaty.DniWolneUrlopowe, macierzynski, -2608.70m);
// This element is not stored in place.WypElementy, but setting Wyplata still puts it in the May
// payslip's Elementy.
Element<WypElement>("Premia", maj, wyplata, zapisany: false).StanStorna = StanStornaElementu.Storno;

var element50 = Element<WypElementDodatek>("Nadgodziny 50", maj, wyplata);
element50.DodHistoria = nadgodziny;
var skladnik = Skladnik(element50);
// Before the call, the component holds only the element's period.
Wynagrodzenie.WyliczWynagrodzenie50(ref skladnik, element50, 400);
Pokaz("1 50% overtime supplement", skladnik);

var element100 = Element<WypElementDodatek>("Nadgodziny 100", maj, wyplata);
element100.DodHistoria = nadgodziny;
// Each pass adds a fresh component to element100, so the element ends up with three components.
// Only the current one is printed.
foreach (var rozliczenie in new[] { TypRozliczenia.Brak, TypRozliczenia.OpcjaI, TypRozliczenia.OpcjaII })
{
    skladnik = Skladnik(element100);
    Wynagrodzenie.WyliczWynagrodzenie100(ref skladnik, element100, 400, rozliczenie);
    Pokaz($"2 100% overtime supplement, {rozliczenie} (norm month {Tools.GetOkres(maj, rozliczenie)})", skladnik);
}

// The private exit calculators below read the ZWP zone recorded on 8 May.
var wyjscie = Element<WypElementDodatekAutomatyczny>("Wyjścia prywatne", maj, wyplata);
skladnik = Skladnik(wyjscie);
Wynagrodzenie.PotracenieWyjsciePrywatne(ref skladnik, wyjscie);
Pokaz("3 private-exit deduction", skladnik);
// A new component, so the transport-rate result does not start from the previous deduction.
skladnik = Skladnik(wyjscie);
Wynagrodzenie.PotracenieWyjsciePrywatneTransport(ref skladnik, wyjscie);
Pokaz("4 private-exit deduction at the transport rate", skladnik);

var transport = Element<WypElementDodatek>("Transport", maj, wyplata);
skladnik = Skladnik(transport);
// The employee's Transportation allowance feature holds 300 from 1 March 2019.
var dodatekTransportowy = TransportAllowance.Transport_Allowance(transport, skladnik);
Pokaz($"5 transport allowance: returned {dodatekTransportowy}", skladnik);

var nocny = Element<WypElementDodatek>("Dodatek nocny", maj, wyplata);
skladnik = Skladnik(nocny);
// The recorded night shift starts 6 May at 22:00. The second shift starts 7 May at 14:00.
WynagrodzenieDodatki.WyliczdodatekNocny(ref skladnik, nocny);
Pokaz("6 night-work allowance", skladnik);
skladnik = Skladnik(nocny);
WynagrodzenieDodatki.WyliczdodatekIIzmiana(ref skladnik, nocny);
Pokaz("7 second-shift allowance", skladnik);

var kosztyZdalnej = Element<WypElementDodatek>("Praca zdalna", maj, wyplata);
(kosztyZdalnej.OkresListy, kosztyZdalnej.DodHistoria) = (maj, zdalna);
// The remote-work allowance has a base of 250 and a zero time.
skladnik = Skladnik(kosztyZdalnej);
WynagrodzenieKoszyPracyZdalnej.WyliczKosztyPracyZdalnej(ref skladnik, kosztyZdalnej);
Pokaz("8 remote-work costs (cut days)", skladnik);
skladnik = Skladnik(kosztyZdalnej);
WynagrodzenieKoszyPracyZdalnejNew.WyliczKosztyPracyZdalnej(ref skladnik, kosztyZdalnej);
Pokaz("9 remote-work costs (time worked)", skladnik);

var ppo = Element<WypElement>("PPO", maj, wyplata);
skladnik = Skladnik(ppo);
WynagrodzeniePPO.WyliczWynagrodzeniePPO(ref skladnik, ppo);
Pokaz($"10 PPO (nominal pay {WynagrodzeniePPO.NominalneWOkresieZatrudnienia(pracownik, ppo)})", skladnik);

// The element covers exactly the carer leave's period, 13 to 17 May.
var opiekun = Element<WypElementNieobecność>("Urlop opiekuńczy", opiekunczy.Okres, wyplata);
opiekun.Nieobecność = opiekunczy;
skladnik = Skladnik(opiekun);
// Both arguments go by ref, so the calculator may write to the element as well as to the
// component.
WynagrodzenieUrlopRodzinnyOpiekun2.WyliczWynagrodzenieUrlopRodzinnyOpiekun2(ref opiekun, ref skladnik);
Pokaz($"11 family / carer leave pay (bonus counted {WynagrodzenieUrlopRodzinnyOpiekun2.KwotaElementu(place.WypElementy[0])})", skladnik);
// The calculation notes are indented under the result, one line each.
Console.WriteLine(opiekun.ZapisObliczen.Replace("\n", "\n      "));

var wyrownanie = Element<WypElementDodatekAutomatyczny>("Wyrównanie zasiłku", maj, wyplata);
// The Percent value of 1 is the fraction 1, that is 100%.
var wyrownanieZasilku = new WyrownanieZasilku(wyrownanie, Skladnik(wyrownanie), RozliczenieUrlopuMacierzyńskiego.Macierzyński, new Percent(1m))
{
    OkresPrzyslugiwania = macierzynski.Okres,
    LiczbaPrzyslugujacychDniWyrownania = 10
};
wyrownanieZasilku.Wylicz();
Pokaz($"12 maternity allowance equalisation: child born {wyrownanieZasilku.DataUrodzeniaDziecka()}, element period {wyrownanie.Okres}", wyrownanie.SkładnikGłówny);

var dopelnienie = Element<WypElement>("Dopełnienie zasiłku", maj, wyplata);
var dopelnienieZasilku = new DopelnienieZasilkuDoStawkiZasadniczej(dopelnienie, Skladnik(dopelnienie),
    [RozliczenieUrlopuMacierzyńskiego.Macierzyński], ["Urlop macierzyński"], "Wynagrodzenie zasadnicze")
{ PlecPracownika = Plec.Kobieta, DopuszczajWartoscUjemna = false };
Pokaz($"13 top-up to the base salary: returned {dopelnienieZasilku.Wylicz()}", dopelnienie.SkładnikGłówny);

string[] nazwy = ["Premia", "Wynagrodzenie zasadnicze"];
// Each element is printed with its reversal state, so the reversed bonus that exists only on the
// payslip shows as Storno if it is returned.
Console.WriteLine($"14 PayrollHelper.GetElements: {string.Join(", ", PayrollHelper.GetElements(maj, pracownik, nazwy, ppo).Select(e => $"{e} {e.StanStorna}"))}");
Console.WriteLine($"   Tools.ElementyWyplaty: {string.Join(", ", Tools.ElementyWyplaty(ppo, maj, [.. nazwy]))}");
Console.WriteLine($"   Tools.ElementyWyplatyAktywne by payment date: {string.Join(", ", Tools.ElementyWyplatyAktywne(ppo, maj, [.. nazwy], TypFiltra.WgDatyWyplaty).AsEnumerable())}");
Console.WriteLine($"15 allowances into the base: {Tools.DodatekDoPostawy(maj, pracownik)}, into the allowance base: {Tools.DodatekDoPostawyDodatek(maj, pracownik)}");
// The null argument leaves that filter unset. Only absences named Urlop macierzyński are asked
// for.
var urlopy = Tools.NieobecnosciPracownika(pracownik, maj, null, ["Urlop macierzyński"]).ToArray();
Console.WriteLine($"16 absences: {string.Join(", ", urlopy.AsEnumerable())}; their allowances: {string.Join(", ", Tools.ZasilkiUrlopow(maj, urlopy, [RozliczenieUrlopuMacierzyńskiego.Macierzyński]))}");

// The zones are given in clock order, because DzienPracy.OdGodziny takes the first zone's start.
DzienPracy Dzien(Date data, params (DefinicjaStrefy definicja, Time od, Time czas)[] strefy)
{
    var dzien = new DzienPracy { Data = data };
    dzien.Strefy.AddRange(strefy.Select(s => new StrefaPracy { Definicja = s.definicja, Od = s.od, Czas = s.czas }));
    return dzien;
}

DefinicjaElementu Definicja(string nazwa)
{
    // The algorithm name is set to the definition's name.
    if (!definicje.TryGetValue(nazwa, out var definicja))
        definicje[nazwa] = definicja = new DefinicjaElementu { Nazwa = nazwa, Algorytm = nazwa };
    return definicja;
}

DodHistoria Dodatek(string nazwa, decimal podstawa, Time czas, string cecha)
{
    var dodatek = new Soneta.Kadry.Dodatek();
    // A single history record, so DodHistorie[data] returns it for any date.
    dodatek.Historia.Add(new DodHistoria { Okres = new FromTo(new Date(2024, 1, 1), Date.MaxValue), Podstawa = podstawa, Czas = czas, Element = Definicja(nazwa) });
    // The feature flag is set on the shared definition, so every element of that name carries it.
    Definicja(nazwa).Features[cecha] = true;
    pracownik.Dodatki.Add(dodatek);
    // Elements point at this record through DodHistoria.
    return dodatek.Historia[0];
}

Nieobecnosc Nieobecnosc(string nazwa, FromTo okres)
{
    var nieobecnosc = new Nieobecnosc { Pracownik = pracownik, Okres = okres, Definicja = new DefinicjaNieobecnosci { Nazwa = nazwa } };
    // Registering the absence in the calendar module is what makes it visible to
    // KalkulatorPracy.Nieobecnosci and NieobecnosciIdx.
    kalend.Nieobecnosci.Add(nieobecnosc);
    return nieobecnosc;
}

T Element<T>(string nazwa, FromTo okres, WyplataRow wyplataRow, bool zapisany = true) where T : WypElement, new()
{
    // Setting Wyplata in the initializer adds the element to the payslip whatever zapisany is.
    var element = new T { Pracownik = pracownik, Okres = okres, Definicja = Definicja(nazwa), Wyplata = wyplataRow };
    // zapisany decides only whether the element goes into the stored table that lookups by date or
    // employee read.
    if (zapisany)
        place.WypElementy.Add(element);
    return element;
}

WypSkladnik Skladnik(WypElement element)
{
    // The component copies the element's period. The first one added becomes the element's
    // SkładnikGłówny.
    var nowy = new WypSkladnik { Okres = element.Okres };
    element.Skladniki.Add(nowy);
    return nowy;
}

void Pokaz(string job, WypSkladnik s) => Console.WriteLine(
    $"{job}: Podstawa1 {s.Podstawa1}, Podstawa2 {s.Podstawa2}, Podstawa3 {s.Podstawa3}, Procent {s.Procent}, Czas {s.Czas}, Dni {s.Dni}, WartoscCy {s.WartoscCy}");
