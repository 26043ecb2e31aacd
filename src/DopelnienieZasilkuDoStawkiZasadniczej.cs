/*
 * Computes a pay component that tops up leave benefits to the monthly base salary for one payroll
 * element. The constructor gathers the employee's qualifying leaves, the leaves that overlap the
 * element's period and the benefit elements tied to those leaves. Wylicz sums the salary
 * deductions recorded for those leaves and the benefits, can scale both to a day limit, and writes
 * days, bases and amount into the given component. The limit helpers count the days already topped
 * up, using both stored elements and elements on the current payslip. Set the gender and limit
 * properties before calling Wylicz.
 */
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Kasa;
using Soneta.Place;
using Soneta.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using static Soneta.Place.PlaceModule;
using Enum = dorbenor.skladnikiplac.Utils.Enum;

namespace dorbenor.skladnikiplac
{
    public class DopelnienieZasilkuDoStawkiZasadniczej
    {
        private WypElement _element;       
        private WypSkladnik _skladnik;
        private FromTo _okres;
        private Pracownik _pracownik;

        /// <summary>
        /// Leaves qualify if their maternity settlement is in this set or their definition name is
        /// in _nazwyDefinicjiUrlopow. This set may be null, but the names may not, because the
        /// constructor casts them directly.
        /// </summary>
        private HashSet<RozliczenieUrlopuMacierzyńskiego> _rozliczeniaUrlopow;
        private HashSet<string> _nazwyDefinicjiUrlopow;
        /// <summary>
        /// Benefit elements for the leaves in the period, narrowed to _nazwyDefinicjiZasilkow when
        /// that set is given.
        /// </summary>
        private IEnumerable<WypElement> _zasilki;
        private string _nazwaDefWynZasadMies;
        /// <summary>
        /// Runs from January 1 of the period's year to the day before the period starts. Only
        /// top-ups whose period lies inside it count toward the yearly limit.
        /// </summary>
        private FromTo _minionyOkresRoku;
        /// <summary>
        /// Leaves that overlap the element period. _urlopyWszystkie holds the qualifying leaves of
        /// any date, so per-child limits can look back before the period.
        /// </summary>
        public IEnumerable<Nieobecnosc> _urlopy;
        public IEnumerable<Nieobecnosc> _urlopyWszystkie;

        /// <summary>
        /// Mezczyzna or Kobieta restricts the component to that gender in the payslip's employee
        /// history, and Obie allows both. Any other value makes CzyPasujePlec false, so Wylicz
        /// stores zero.
        /// </summary>
        public Enum.Plec PlecPracownika { get; set; }
        // null = bez ograniczen, >= 0 - jako limit (na rok)
        public int? LiczbaPrzyslugujacychDniWyrownaniaWRoku { get; set; }
        // null = bez ograniczen, >= 0 - jako limit (na dziecko)
        public int? LiczbaPrzyslugujacychDniWyrownaniaNaDziecko { get; set; }
        // null = bez ograniczen, >= 0 - jako limit (wyrównanie zależne od liczby dni urlopu). Liczone od początku urlopu na dziecko. Dotyczy to tylko jednego dziecka, które ma aktuwny urlop
        public int? LiczbaDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko { get; set; }
        /// <summary>
        /// When null, every benefit element of the leaves counts.
        /// </summary>
        public HashSet<string> _nazwyDefinicjiZasilkow { get; set; }

        /// <summary>
        /// The first leave overlapping the period. Both per-child limits take the child from this
        /// leave alone, even when several leaves overlap.
        /// </summary>
        public Nieobecnosc AktUrlop { get; set; }

        /// <summary>
        /// When false, a negative result is set to zero, so the component can only raise or keep
        /// pay.
        /// </summary>
        public bool DopuszczajWartoscUjemna = true;

        /// <summary>
        /// nazwyDefinicjiUrlopow must not be null because it is cast without a check;
        /// rozliczeniaUrlopow may be null.
        /// </summary>
        public DopelnienieZasilkuDoStawkiZasadniczej(WypElement element, WypSkladnik skladnik, HashSet<RozliczenieUrlopuMacierzyńskiego> rozliczeniaUrlopow, HashSet<string> nazwyDefinicjiUrlopow,
            string nazwaDefWynZasadMies, HashSet<string> nazwyDefinicjiZasilkow = null)
        {
            _element = element;
            _skladnik = skladnik;
            _okres = _element.Okres;
            _pracownik = _element.Pracownik;

            _rozliczeniaUrlopow = rozliczeniaUrlopow;
            _nazwyDefinicjiUrlopow = nazwyDefinicjiUrlopow;
            _nazwaDefWynZasadMies = nazwaDefWynZasadMies;
            _nazwyDefinicjiZasilkow = nazwyDefinicjiZasilkow;

            _minionyOkresRoku = new FromTo(_element.Okres.From.FirstDayYear(), _element.Okres.From.AddDays(-1));

            _urlopyWszystkie = Tools.NieobecnosciPracownika(_pracownik, FromTo.All, _rozliczeniaUrlopow?.Cast<object>().ToArray(), _nazwyDefinicjiUrlopow.Cast<object>().ToArray());
            _urlopy = _urlopyWszystkie.Where(u => u.Okres.IsIntersected(_okres));
            AktUrlop = _urlopy.FirstOrDefault(u => u.Okres.IsIntersected(_element.Okres));
            _zasilki = Tools.ZasilkiUrlopow(_okres, _urlopy, _rozliczeniaUrlopow, _nazwyDefinicjiUrlopow).Where(z => _nazwyDefinicjiZasilkow == null || _nazwyDefinicjiZasilkow.Contains(z.Definicja.Nazwa));
        }

        /// <summary>
        /// Returns the amount and also stores it in WartoscCy. When the gender, benefits or monthly
        /// rate do not match, it stores and returns zero and leaves days and bases untouched.
        /// </summary>
        public decimal Wylicz()
        {
            // Setting more than one of the three limits throws before anything is written to the
            // component.
            if (new[] { LiczbaPrzyslugujacychDniWyrownaniaWRoku.HasValue, LiczbaPrzyslugujacychDniWyrownaniaNaDziecko.HasValue, LiczbaDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko.HasValue }
                .Count(x => x) > 1)
            {
                throw new InvalidOperationException("Nie można stosować więcej niż jednego ograniczenia jednocześnie: liczba przysługujących dni wyrównania w roku, liczba przysługujących dni wyrównania na dziecko, liczba dni przysługiwania od początku urlopu na dziecko");
            }

            decimal suma = 0;
            if (CzyPasujePlec() && _zasilki != null && _element.PracHistoria.Etat.Zaszeregowanie.RodzajStawki == RodzajStawkiZaszeregowania.Miesięczna)
            {
                decimal sumaPomniejszen = 0;
                decimal sumaZasilkow = 0;
                // Without limits the full amounts apply: for example, deductions summing to -5000
                // and benefits to 4000 give -(-5000) - 4000 = 1000.
                if (LiczbaPrzyslugujacychDniWyrownaniaWRoku == null && LiczbaPrzyslugujacychDniWyrownaniaNaDziecko == null && LiczbaDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko == null)
                {
                    sumaPomniejszen = SumaPomniejszen();
                    sumaZasilkow = SumaZasilkow();
                    _skladnik.Dni = SumaDniZasilkow();
                    suma = -sumaPomniejszen - sumaZasilkow;
                }
                else
                {
                    // With a limit, the paid days are the smaller of the remaining limit days and
                    // the benefit days, and both sums are scaled per benefit day. For example, 20
                    // benefit days, 5 remaining, deductions -5000 and benefits 4000 give 5000/20*5
                    // - 4000/20*5 = 250.
                    if (LiczbaPrzyslugujacychDniWyrownaniaWRoku != null)
                    {
                        int liczbaPozostalychDniWyrownaniaWRoku = LiczbaPozostalychDniWyrownaniaWRoku();
                        int liczbaDni = SumaDniZasilkow();
                        int liczbaBrakujacychDni = liczbaPozostalychDniWyrownaniaWRoku > liczbaDni ? liczbaDni : liczbaPozostalychDniWyrownaniaWRoku;
                        _skladnik.Dni = liczbaBrakujacychDni;

                        sumaPomniejszen = SumaPomniejszen();
                        sumaZasilkow = SumaZasilkow();
                        // With no benefit days the amount stays zero, which also avoids dividing
                        // by zero.
                        if (liczbaDni != 0)
                        {
                            suma = -(sumaPomniejszen / liczbaDni * liczbaBrakujacychDni) - (sumaZasilkow / liczbaDni * liczbaBrakujacychDni);
                        }
                    }
                    else if(LiczbaPrzyslugujacychDniWyrownaniaNaDziecko != null)
                    {
                        // Same scaling as the yearly limit, with the remaining days counted for
                        // the child of AktUrlop.
                        int liczbaPozostalychDniWyrownaniaNaDziecko = LiczbaPozostalychDniWyrownaniaNaDziecko();
                        int liczbaDni = SumaDniZasilkow();
                        int liczbaBrakujacychDni = liczbaPozostalychDniWyrownaniaNaDziecko > liczbaDni ? liczbaDni : liczbaPozostalychDniWyrownaniaNaDziecko;
                        _skladnik.Dni = liczbaBrakujacychDni;

                        sumaPomniejszen = SumaPomniejszen();
                        sumaZasilkow = SumaZasilkow();
                        if (liczbaDni != 0)
                        {
                            suma = -(sumaPomniejszen / liczbaDni * liczbaBrakujacychDni) - (sumaZasilkow / liczbaDni * liczbaBrakujacychDni);
                        }
                    }
                    else if(LiczbaDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko != null)
                    {
                        // Same scaling, with the remaining days taken from how much of the child's
                        // leave lies before this period.
                        int liczbaPozostalychDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko = LiczbaPozostalychDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko();
                        int liczbaDni = SumaDniZasilkow();
                        int liczbaBrakujacychDni = liczbaPozostalychDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko > liczbaDni ? liczbaDni : liczbaPozostalychDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko;
                        _skladnik.Dni = liczbaBrakujacychDni;

                        sumaPomniejszen = SumaPomniejszen();
                        sumaZasilkow = SumaZasilkow();
                        if (liczbaDni != 0)
                        {
                            suma = -(sumaPomniejszen / liczbaDni * liczbaBrakujacychDni) - (sumaZasilkow / liczbaDni * liczbaBrakujacychDni);
                        }
                    }
                }
                // The bases keep the unscaled sums even when a limit reduces the amount.
                _skladnik.Podstawa1 = sumaPomniejszen;
                _skladnik.Podstawa2 = sumaZasilkow;

                if (!DopuszczajWartoscUjemna)
                {                   
                    suma = suma < 0 ? 0 : suma;
                }
            }
            _skladnik.WartoscCy = suma;

            return suma;
        }

        private bool CzyPasujePlec()
        {
            switch (PlecPracownika)
            {
                case Utils.Enum.Plec.Mezczyzna: return _element.PracHistoria.Plec == PłećOsoby.Mężczyzna;
                case Utils.Enum.Plec.Kobieta: return _element.PracHistoria.Plec == PłećOsoby.Kobieta;
                case Utils.Enum.Plec.Obie: return true;
                default: return false;
            }
        }
        /// <summary>
        /// Sums the values of the leave-day components on base-salary elements that overlap the
        /// period.
        /// </summary>
        private decimal SumaPomniejszen() => PomniejszeniaWynagrodzen().Sum(p => p.Wartosc);

        private decimal SumaZasilkow() => _zasilki.Sum(p => p.Wartosc);

        private int SumaDniZasilkow() => _zasilki.Sum(p => p.Dni);
       
        /// <summary>
        /// The limit minus the days of active top-ups with this element's definition dated in the
        /// elapsed part of the year. For example, a limit of 30 with 12 days paid leaves 18. Union
        /// drops elements that are equal in both sources, so each one is counted once.
        /// </summary>
        private int LiczbaPozostalychDniWyrownaniaWRoku()
        {
            int przyslugujaca = LiczbaPrzyslugujacychDniWyrownaniaWRoku.Value;
            int wyplacona = DopelnieniaWszystkieBazaDanych().Union(DopelnieniaAktualnaWyplata()).Where(e => _minionyOkresRoku.Contains(e.Okres) && Tools.JestAktywny(e)).Sum(e => e.Dni);

            return przyslugujaca - wyplacona;
        }

        /// <summary>
        /// Returns 0 when no leave overlaps the period, and throws when that leave has no family
        /// member. Otherwise it returns the limit minus the days of active top-ups that ended
        /// before this period and whose first overlapping qualifying leave belongs to the same
        /// child.
        /// </summary>
        private int LiczbaPozostalychDniWyrownaniaNaDziecko()
        {
            if (AktUrlop != null)
            {
                Soneta.Kadry.CzlonekRodziny dziecko = AktUrlop.CzlonekRodziny;
                if (dziecko != null)
                {
                    int przyslugujaca = LiczbaPrzyslugujacychDniWyrownaniaNaDziecko.Value;
                    var dopelnienia = DopelnieniaWszystkieBazaDanych().Union(DopelnieniaAktualnaWyplata()).Where(e => e.Okres.To < _okres.From);
                    int wyplacona = 0;
#pragma warning disable CA1829 // Użyj właściwości Length/Count zamiast wywołania metody Count
                    foreach (var dopelnienie in dopelnienia)
                    {
                        if (Tools.JestAktywny(dopelnienie))
                        {
                            Nieobecnosc urlop = _urlopyWszystkie.FirstOrDefault(u => u.Okres.IsIntersected(dopelnienie.Okres));
                            if (urlop != null && urlop.CzlonekRodziny == dziecko)
                            {
                                wyplacona += dopelnienie.Dni;
                            }
                        }
                    }
#pragma warning restore CA1829 // Użyj właściwości Length/Count zamiast wywołania metody Count
                    return przyslugujaca - wyplacona;
                }
                else
                {
                    throw new InvalidOperationException($"Nie przypisano członka rodziny do urlopu \"{AktUrlop}\"");
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 without a current leave and throws when that leave names no family member.
        /// Otherwise the result is never below zero.
        /// </summary>
        private int LiczbaPozostalychDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko()
        {
            if (AktUrlop != null)
            {
                Soneta.Kadry.CzlonekRodziny dziecko = AktUrlop.CzlonekRodziny;
                if (dziecko != null)
                {
                    int przyslugujace = LiczbaDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko.Value;

                    FromTo okresPrzedAktOkr = new FromTo(Date.MinValue, _okres.From.AddDays(-1));

                    // Intersects each leave for this child with the earlier range and adds up the
                    // days. For example, a leave covering 40 days before the period, with a limit
                    // of 56, leaves 16. More days than the limit leave none.
                    int dniUrlopu = _urlopyWszystkie.Where(u => u.CzlonekRodziny == dziecko).Select(u => u.Okres * okresPrzedAktOkr).Sum(o => o.Days);
                    return Math.Max(0, przyslugujace - dniUrlopu);
                }
                else
                {
                    throw new InvalidOperationException($"Nie przypisano członka rodziny do urlopu \"{AktUrlop}\"");
                }
            }
            return 0;
        }

        /// <summary>
        /// Base-salary elements of the employee with the configured definition name that overlap
        /// the period, taken from the database and from the payslip being calculated.
        /// </summary>
        private IEnumerable<WypElement> Wynagrodzenia()
        {
            WypElementTable.WgDatyKey indWgDaty = StaticsPlaceModule.GetPlace(_element.Session).WypElementy.WgDaty;
            RowCondition rc = new FieldCondition.Equal("Pracownik", _pracownik) &
                RowCondition.IsIntersected("Okres", _okres) &
                new FieldCondition.Equal("Definicja.Nazwa", _nazwaDefWynZasadMies) & RowCondition.Empty;
            var wynagrodzeniaBazaDanych = indWgDaty[rc];
            var wynagrodzeniaAktualnaWyplata = _element.Wyplata.Elementy.Where(e => e.Okres.IsIntersected(_okres) && e.Definicja.Nazwa == _nazwaDefWynZasadMies);
            return wynagrodzeniaBazaDanych.Union(wynagrodzeniaAktualnaWyplata);
        }

        /// <summary>
        /// Keeps only leave-day components whose absence matches the configured maternity
        /// settlements or leave definition names; other components on the salary elements are
        /// ignored.
        /// </summary>
        private IEnumerable<WypSkladnik> PomniejszeniaWynagrodzen()
        {
            var wyplaty = Wynagrodzenia();
            return wyplaty.SelectMany(e => e.Skladniki.Where(d =>
                    (d.Rodzaj == RodzajSkładnikaWypłaty.DniWolneUrlopowe || d.Rodzaj == RodzajSkładnikaWypłaty.DzieńWolnyUrlopowy) && (
                        (_rozliczeniaUrlopow != null && _rozliczeniaUrlopow.Contains(d.Nieobecnosc.Macierzynski.Rozliczenie)) ||
                        _nazwyDefinicjiUrlopow.Contains(d.Nieobecnosc.Definicja.Nazwa)
                    )
                )
            );
        }

        /// <summary>
        /// Elements on this payslip with the same definition and employee that end by the period
        /// end; this set can include the element being calculated.
        /// </summary>
        private IEnumerable<WypElement> DopelnieniaAktualnaWyplata()
        {
            return _element.Wyplata.Elementy.ToArray().Where(
                e => e.Okres.To <= _okres.To &&
                     e.Definicja == _element.Definicja &&
                     e.Pracownik == _pracownik
            );
        }

        /// <summary>
        /// Stored elements with this element's definition for the employee that end on or before
        /// the period end. Callers filter them further by date and activity.
        /// </summary>
        private IEnumerable<WypElement> DopelnieniaWszystkieBazaDanych()
        {
            WypElementTable.WgDatyKey indWgDaty = StaticsPlaceModule.GetPlace(_element.Session).WypElementy.WgDaty;
            RowCondition rc = (new FieldCondition.LessEqual("Okres.To", _okres.To) &
                              new FieldCondition.Equal("Definicja", _element.Definicja) &
                              new FieldCondition.Equal("Pracownik", _pracownik)) &
                              RowCondition.Empty;

            return indWgDaty[rc];
        }
    }
}
