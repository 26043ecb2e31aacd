/*
 * Computes a top-up to leave benefits for one automatic payroll addition element and writes its
 * percent, bases, days and value into the given payroll component. The constructor finds the
 * employee's first leave of the given settlement that overlaps the element period. It then
 * collects that family member's leaves and their benefit elements, both all of them and those
 * overlapping the element period. The caller sets the entitlement period, required employment
 * period, allowed break and day cap before calling Wylicz. Wylicz checks employment, prices each
 * covered benefit day at base times percent divided by 30, and narrows the element period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Types;

namespace dorbenor.skladnikiplac
{
    /// <summary>
    /// Przykład - Pracownik przysługuje 100% wynagrodzenia
    /// okres zasiłku | procent wyrównania | okres który przysługuje do wyrównania | procent podstawy wyrównania
    /// 05-07 - 12-07 | 100% wynagrodzenia | 01-07 - 12-07                          | 100% podstawy
    /// 13-07 - 21-07 | 100% wynagrodzenia | 13-07 - 21-07                          | 100% podstawy
    /// </summary>
    public class WyrownanieZasilku
    {
        /// <summary>
        /// The employee is read from this element in the constructor, and its Okres is overwritten
        /// at the end of Wylicz.
        /// </summary>
        private WypElementDodatekAutomatyczny _element;
        /// <summary>
        /// Wylicz adds to Dni rather than resetting it.
        /// </summary>
        private WypSkladnik _skladnik;
        private Pracownik _pracownik;
        /// <summary>
        /// These three fields stay null when no leave overlaps the element period, so Wylicz tests
        /// ZasilkiAktOkres for null before using any of them.
        /// </summary>
        public IEnumerable<Nieobecnosc> Urlopy;
        public IEnumerable<WypElement> ZasilkiAktOkres; // zasiłki/wparki z aktualnie rozliczanego okresu (wypłata/lista płac)
        public IEnumerable<WypElement> Zasilki; // wszystkie zasiłki
        /// <summary>
        /// Start of the continuous merged leave run containing the first current benefit; it is set
        /// only when current benefits exist.
        /// </summary>
        public Date DataRozpoczeciaUrlopu;
        /// <summary>
        /// Each benefit period is intersected with this, so benefit days outside it are never
        /// topped up.
        /// </summary>
        public FromTo OkresPrzyslugiwania;
        /// <summary>
        /// Empty skips the employment check; a Date.MinValue start or Date.MaxValue end counts as
        /// open and is not widened.
        /// </summary>
        public FromTo OkresObowiazkowegoStazu;
        public int LiczbaDniDopPrzerwyWStazu;
        public RozliczenieUrlopuMacierzyńskiego RozliczenieUrlopu;
        public Percent ProcentWyrownania;

        /// <summary>
        /// Cap on topped-up days across all benefits of the same family member; zero or less means
        /// no cap.
        /// </summary>
        public int LiczbaPrzyslugujacychDniWyrownania { get; set; }
        public Nieobecnosc AktUrlop { get; set; }

        public WyrownanieZasilku(WypElementDodatekAutomatyczny element, WypSkladnik skladnik,
            RozliczenieUrlopuMacierzyńskiego rozliczenieUrlopu, Percent procentWyrownania)
        {
            _element = element;
            _skladnik = skladnik;
            _pracownik = _element.Pracownik;
            RozliczenieUrlopu = rozliczenieUrlopu;
            ProcentWyrownania = procentWyrownania;
            var urlopyPracownika = Tools.NieobecnosciPracownika(_pracownik, FromTo.All, new object[] { RozliczenieUrlopu });
            // The first overlapping leave decides which family member's leaves and benefits are
            // taken into account.
            AktUrlop = urlopyPracownika.FirstOrDefault(u => u.Okres.IsIntersected(_element.Okres));
            if (AktUrlop != null)
            {
                Urlopy = urlopyPracownika.Where(u => u.CzlonekRodziny == AktUrlop.CzlonekRodziny);
                Zasilki = Tools.ZasilkiUrlopow(FromTo.All, Urlopy,
                    new HashSet<RozliczenieUrlopuMacierzyńskiego>() { RozliczenieUrlopu });
                ZasilkiAktOkres = Zasilki.Where(u => u.Okres.IsIntersected(_element.Okres));
                // Must run after Urlopy and ZasilkiAktOkres are assigned, since it reads both.
                ZnajdzDateRozpoczeciaUrlopu();
            }
        }

        public void Wylicz()
        {
            if (ZasilkiAktOkres != null && ZasilkiAktOkres.Any() && SprawdzOkresObowiazkowegoStazu())
            {
                _skladnik.Procent = ProcentWyrownania;
                DoubleCy sumaWyrownania = 0M;
                Periods okresWyrownania = Periods.Empty;
                // Days of benefits ending before the element period use up the cap first; e.g. cap
                // 10 with 6 earlier days leaves 4 for this element.
                var sumaDniWyplaconychWczesniej = Zasilki.Where(z => z.Okres.To < _element.Okres.From)
                    .Sum(z => z.Dni);
                foreach (var z in ZasilkiAktOkres)
                {
                    var okresDoWyrownania = FromTo.Empty;
                    var okresZas = z.Okres * OkresPrzyslugiwania;
                    if (okresZas != FromTo.Empty)
                    {
                        // The bases are overwritten for each benefit, so after the loop they hold
                        // the last benefit's values, while the value sums each benefit at its own
                        // rate. Example: base 3000 at 100% gives 3000, and a daily rate of 3000 /
                        // 30 = 100.
                        _skladnik.Podstawa1 = z.SkładnikGłówny.Podstawa1;
                        _skladnik.Podstawa2 = _skladnik.Podstawa1 * _skladnik.Procent;
                        _skladnik.Podstawa3 = _skladnik.Podstawa2 / 30;
                        if (LiczbaPrzyslugujacychDniWyrownania > 0)
                        {
                            // With 6 earlier days, 8 days now and a cap of 10, 14 exceeds the cap,
                            // so the next branch takes only 10 - 6 = 4 days from the overlap
                            // start; when earlier days already exceed the cap, neither branch runs
                            // and the period stays empty.
                            if (sumaDniWyplaconychWczesniej + okresZas.Days <= LiczbaPrzyslugujacychDniWyrownania)
                            {
                                okresDoWyrownania = OkresDoWyrownania(okresZas, okresZas.Days);
                            }
                            else if (sumaDniWyplaconychWczesniej <= LiczbaPrzyslugujacychDniWyrownania)
                            {
                                var liczbaDniAkt = LiczbaPrzyslugujacychDniWyrownania - sumaDniWyplaconychWczesniej;
                                okresDoWyrownania = OkresDoWyrownania(okresZas, liczbaDniAkt) * OkresPrzyslugiwania;
                            }

                            // Days granted here count toward the cap for the following benefits in
                            // this loop.
                            sumaDniWyplaconychWczesniej += okresDoWyrownania.Days;
                        }
                        else
                        {
                            okresDoWyrownania = OkresDoWyrownania(okresZas, okresZas.Days);
                        }

                        okresWyrownania += okresDoWyrownania;
                        _skladnik.Dni += okresDoWyrownania.Days;
                        // Daily rate times days, e.g. 100 * 4 = 400.
                        sumaWyrownania += _skladnik.Podstawa3 * okresDoWyrownania.Days;
                    }
                }

                _skladnik.WartoscCy = (Currency)sumaWyrownania;
                var okresyWyrownaniaFlat = okresWyrownania.ToFlat();
                // A single merged run keeps its exact dates as the element period; several
                // disjoint runs widen it to the full month of the first run.
                var pierwszyOkres = okresyWyrownaniaFlat.Cast<FromTo>().FirstOrDefault();
                if (pierwszyOkres != FromTo.Empty)
                {
                    _element.Okres = okresyWyrownaniaFlat.Count > 1 ? pierwszyOkres.FullMonth : pierwszyOkres;
                }
            }
        }

        private FromTo OkresDoWyrownania(FromTo okresZas, int liczbaDniDoWyrownania)
        {
            // Returns the first n days of the overlap, clipped to it; e.g. 13-07..21-07 with n = 4
            // gives 13-07..16-07.
            if (liczbaDniDoWyrownania <= 0) return FromTo.Empty;
            return okresZas * new FromTo(okresZas.From, okresZas.From.AddDays(liczbaDniDoWyrownania - 1));
        }

        /// <summary>
        /// Liczba dni do wyrównania dla zasiłków w pozostałych okresach rozliczenia poza okresem rozważanym
        /// </summary>
        /// <returns></returns>
        private int LiczbaPozostalychDniWyrownania()
        {
            // Benefits overlapping the element period are left out, so the result can be negative
            // when the other benefits already exceed the cap.
            return LiczbaPrzyslugujacychDniWyrownania -
                   Zasilki.Where(z => !z.Okres.IsIntersected(_element.Okres)).Sum(z => z.Dni);
        }

        private void ZnajdzDateRozpoczeciaUrlopu()
        {
            if (ZasilkiAktOkres != null && ZasilkiAktOkres.Any())
            {
                Periods urlopyPeriods = Periods.Empty;
                foreach (FromTo okresUrlopu in Urlopy.Select(n => n.Okres))
                {
                    urlopyPeriods += okresUrlopu;
                }

                Periods urlopyPeriodsFlat = urlopyPeriods.ToFlat();
                // Looks up the flattened leave run containing the first current benefit's start,
                // so adjoining leaves of the same family member yield the start of the whole run.
                DataRozpoczeciaUrlopu = urlopyPeriodsFlat[ZasilkiAktOkres.First().Okres.From].From;
            }
        }
        
        /// <summary>
        /// Sprawdzenie czy pracownik posiada okres etatu minimum takiego jaki wymagany jest przepisami(przerwa maksymalnie 7 dni)
        /// </summary>
        /// <returns></returns>
        private bool SprawdzOkresObowiazkowegoStazu()
        {
            if (OkresObowiazkowegoStazu == FromTo.Empty) return true;
            // Widening by the allowed break plus one day on each side also picks up employment
            // periods separated from the required period by an allowed gap.
            var okresObowStazuPlusDopPrzerwa = new FromTo(
                OkresObowiazkowegoStazu.From != Date.MinValue
                    ? OkresObowiazkowegoStazu.From.AddDays(-LiczbaDniDopPrzerwyWStazu - 1)
                    : Date.MinValue,
                OkresObowiazkowegoStazu.To != Date.MaxValue
                    ? OkresObowiazkowegoStazu.To.AddDays(LiczbaDniDopPrzerwyWStazu + 1)
                    : Date.MaxValue
            );
            var okresyEtatuZwiazaneZOkresemObStazu = _pracownik.Historia.Select(ph => ph.Etat.EfektywnyOkres)
                .Where(h => okresObowStazuPlusDopPrzerwa.IsIntersected(h)).ToArray();
            var okr = okresyEtatuZwiazaneZOkresemObStazu.FirstOrDefault();
            // w zakładce Etat istnieje tylko aktualny etat
            if (okresyEtatuZwiazaneZOkresemObStazu.Length == 1) return okr.Contains(OkresObowiazkowegoStazu);
            // No employment period near the required one fails the check.
            if (okr == FromTo.Empty) return false;
            var lastOkr = okresyEtatuZwiazaneZOkresemObStazu.Last();
            // With several periods, the first must start by the required start and the last must
            // end by the required end before the gaps between them are checked.
            if (okr.From <= OkresObowiazkowegoStazu.From && lastOkr.To >= OkresObowiazkowegoStazu.To)
            {
                for (int i = 1; i < okresyEtatuZwiazaneZOkresemObStazu.Length; i++)
                {
                    var o = okresyEtatuZwiazaneZOkresemObStazu[i];
                    // Days counts both end dates, so a break of k free days gives k + 2; e.g. with
                    // an allowed break of 7, a period ending on the 10th and the next starting on
                    // the 18th give 9, which passes. Periods are compared in the order the history
                    // returns them.
                    if (new FromTo(okr.To, o.From).Days <= LiczbaDniDopPrzerwyWStazu + 2)
                    {
                        okr = o;
                    }
                    else
                    {
                        return false; // przerwa w etacie > dopuszczalna przerwa
                    }
                }
            }
            else
            {
                return false;  // nie spełniony okres obowiązkowego stażu
            }

            return true;
        }

        public Date DataUrodzeniaDziecka()
        {
            // Returns Date.Empty when no leave overlaps the element, but throws when the
            // overlapping leave has no family member.
            if (AktUrlop != null)
            {
                if (AktUrlop.CzlonekRodziny != null)
                {
                    var dataUrodzeniaDziecka = AktUrlop.CzlonekRodziny.Urodzony.Data;
                    return dataUrodzeniaDziecka;
                }
                else
                    throw new Exception($"Nie przypisano członka rodziny do urlopu \"{AktUrlop}\"");
            }

            return Date.Empty;
        }
    }
}
