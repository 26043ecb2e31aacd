/*
 * Checks one payroll calculation per test, each on data built on a new Host and mostly for May
 * 2024. A test sets up records through Host or a local helper, passes an element and its empty
 * part to the calculation (often by ref), then asserts the fields the calculation fills or the
 * value it returns. The expected figures are worked by hand from the setup, and most start from
 * the grade rate 5520 / 184 = 30 per hour. Local helpers build setups that are shared between
 * tests.
 */
using System.Linq;
using dorbenor.skladnikiplac.Utils.Enum;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Runtime.Database.Business.TblCodeFiles;
using Soneta.Types;
using Xunit;

namespace dorbenor.skladnikiplac.Tests
{
    /// <summary>One test a job of ../shared/jobs.md; May 2024 has 184 norm hours, June 160.</summary>
    public class JobTests
    {
        /// <summary>
        /// Builds a May overtime element whose allowance record has a base of 0 and, through
        /// Host.Dodatek, 10 hours.
        /// </summary>
        private static WypElementDodatek Nadgodziny(Host h)
        {
            var element = h.Element<WypElementDodatek>("Nadgodziny", Host.Maj);
            element.DodHistoria = h.Dodatek("Nadgodziny", 0m, Host.Maj);
            return element;
        }

        [Fact]
        public void Overtime50_AddsTheHourlyValueOfTheAmountToTheGradeRate()
        {
            var h = new Host();
            var element = Nadgodziny(h);
            var skladnik = Host.Skladnik(element);

            // 368 is the extra amount. Spread over May's 184 hours it adds 2 to the hourly grade
            // rate of 30, giving the expected 32.
            Wynagrodzenie.WyliczWynagrodzenie50(ref skladnik, element, 368);

            Assert.Equal(30 + 2, skladnik.Podstawa1.Value, 6);
            Assert.Equal(new Percent(1, 2), skladnik.Procent);
            Assert.Equal(new Time(10, 0), skladnik.Czas);
        }

        [Fact]
        public void Overtime100_OpcjaI_UsesTheNormOfTheHalfYearsLastMonth()
        {
            var h = new Host();
            var element = Nadgodziny(h);
            var skladnik = Host.Skladnik(element);

            // Under OpcjaI both the 5520 rate and the 368 amount are divided by June's 160 hours:
            // 34.5 + 2.3 = 36.8.
            Wynagrodzenie.WyliczWynagrodzenie100(ref skladnik, element, 368, TypRozliczenia.OpcjaI);

            Assert.Equal(5520 / 160.0 + 368 / 160.0, skladnik.Podstawa1.Value, 6);
            Assert.Equal(new Percent(1m), skladnik.Procent);
            Assert.Equal(new Time(10, 0), skladnik.Czas);
        }

        private static (WypElementDodatekAutomatyczny, WypSkladnik) ZWyjsciami(Host h)
        {
            // Of the ZWP zones, the 2 h on 8 May and the 1 h on 9 May fall in May. The 1 h on 3
            // June lies outside the May element, so 3 h in all are expected.
            var zwp = h.Strefa("ZWP");
            h.Dzien(new Date(2024, 5, 8), (h.Praca, 8, 6), (zwp, 14, 2));
            h.Dzien(new Date(2024, 5, 9), (zwp, 8, 1), (h.Praca, 9, 7));
            h.Dzien(new Date(2024, 6, 3), (zwp, 8, 1), (h.Praca, 9, 7));
            var element = h.Element<WypElementDodatekAutomatyczny>("Wyjścia prywatne", Host.Maj);
            return (element, Host.Skladnik(element));
        }

        [Fact]
        public void PrivateExit_TotalsTheZwpZonesOfThePeriodAtTheGradeRate()
        {
            var (element, skladnik) = ZWyjsciami(new Host());

            Wynagrodzenie.PotracenieWyjsciePrywatne(ref skladnik, element);

            Assert.Equal(new Time(3, 0), skladnik.Czas);
            // The expected base is the grade rate of 30 per hour, not an amount for the 3 hours.
            Assert.Equal(30, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void PrivateExitTransport_PricesTheZonesAtTheAllowanceOverNormHours()
        {
            var h = new Host();
            // The feature is a history keyed by start date. 368 over 184 norm hours prices each
            // hour at 2, which is the expected base.
            h.Pracownik.Features["Transportation allowance"] = new Historia<object> { { new Date(2024, 1, 1), 368m } };
            var (element, skladnik) = ZWyjsciami(h);

            Wynagrodzenie.PotracenieWyjsciePrywatneTransport(ref skladnik, element);

            Assert.Equal(new Time(3, 0), skladnik.Czas);
            Assert.Equal(2, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void TransportAllowance_ProratesEachDayAtTheFeatureValueInForce()
        {
            var h = new Host();
            // The value changes on 16 May, which splits May's working days into 11 and 12.
            h.Pracownik.Features["Transportation allowance"] = new Historia<object> { { new Date(2019, 3, 1), 368m }, { new Date(2024, 5, 16), 736m } };
            var element = h.Element<WypElementDodatek>("Transport", Host.Maj);
            var skladnik = Host.Skladnik(element);

            var kwota = TransportAllowance.Transport_Allowance(element, skladnik);

            // 11 working days to 15 May at 368/184 per hour, 12 after at 736/184.
            Assert.Equal(11 * 8 * 2 + 12 * 8 * 4, kwota.Value);
            // The expected total is 176 + 384 = 560. The part also gets all of May's 23 working
            // days and 184 hours.
            Assert.Equal(23, skladnik.Dni);
            Assert.Equal(new Time(184, 0), skladnik.Czas);
        }

        [Fact]
        public void NightAllowance_CountsRecordedHoursBetween22And6()
        {
            var h = new Host();
            // The shift from 22:00 lies wholly between 22 and 6, giving 8 h. The shift from 20:00
            // runs to 4:00, and its 22:00 to 4:00 share gives 6 h. That makes 14 h at 30 per hour
            // and 25 %.
            h.Dzien(new Date(2024, 5, 6), (h.Praca, 22, 8));
            h.Dzien(new Date(2024, 5, 7), (h.Praca, 20, 8));
            var element = h.Element<WypElementDodatek>("Dodatek nocny", Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieDodatki.WyliczdodatekNocny(ref skladnik, element);

            Assert.Equal(new Time(8 + 6, 0), skladnik.Czas);
            Assert.Equal(30, skladnik.Podstawa1.Value, 6);
            Assert.Equal(new Percent(1, 4), skladnik.Procent);
        }

        [Fact]
        public void SecondShiftAllowance_CountsHoursBetween18And22OfShiftsStartingAtNoonTo1401()
        {
            var h = new Host();
            // The shift from 14:00 to 22:00 gives 4 h between 18 and 22, and the one from 12:00 to
            // 20:00 gives 2 h. The shift from 15:00 starts after 14:01 and is expected to add
            // nothing.
            h.Dzien(new Date(2024, 5, 6), (h.Praca, 14, 8));
            h.Dzien(new Date(2024, 5, 7), (h.Praca, 12, 8));
            h.Dzien(new Date(2024, 5, 8), (h.Praca, 15, 8));
            var element = h.Element<WypElementDodatek>("Dodatek II zmiana", Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieDodatki.WyliczdodatekIIzmiana(ref skladnik, element);

            Assert.Equal(new Time(4 + 2, 0), skladnik.Czas);
            Assert.Equal(30, skladnik.Podstawa1.Value, 6);
            Assert.Equal(new Percent(1, 5), skladnik.Procent);
        }

        internal static WypElementDodatek PracaZdalna(Host h, FromTo okres)
        {
            var element = h.Element<WypElementDodatek>("Praca zdalna", okres);
            // The element covers okres while its list period stays May; the allowance is 230 for
            // May.
            element.OkresListy = Host.Maj;
            element.DodHistoria = h.Dodatek("Praca zdalna", 230m, Host.Maj);
            return element;
        }

        [Fact]
        public void RemoteWorkCosts_DeductsPayForAbsenceDays()
        {
            var h = new Host();
            // 13 and 14 May are a Monday and a Tuesday, two working days of 8 h. Their 16 h at 230
            // / 184 = 1.25 come to 20, which leaves 210.
            h.Nieobecnosc("Urlop", new FromTo(new Date(2024, 5, 13), new Date(2024, 5, 14)));
            var element = PracaZdalna(h, Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieKoszyPracyZdalnej.WyliczKosztyPracyZdalnej(ref skladnik, element);

            Assert.Equal(230 - 16 * 1.25, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void RemoteWorkCostsNew_PaysPlannedTimeAtEachHistoryRecordsRate()
        {
            var h = new Host();
            // The first record is cut at 15 May so that the half-time record added next takes over
            // from 16 May.
            h.Pracownik.Historia[0].Aktualnosc = new FromTo(new Date(2019, 3, 1), new Date(2024, 5, 15));
            var polowa = h.Historia(new FromTo(new Date(2024, 5, 16), Date.MaxValue), 5520m);
            polowa.Etat.Zaszeregowanie.Wymiar = new Fraction(1, 2);
            polowa.Etat.Kalendarz = new Kalendarz { NormaDobowa = new Time(4, 0), Strefa = h.Praca };
            var element = PracaZdalna(h, Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieKoszyPracyZdalnejNew.WyliczKosztyPracyZdalnej(ref skladnik, element);

            // 11 days of 8 h at 230/184, then 12 days of 4 h at 230/92.
            Assert.Equal(88 * 1.25 + 48 * 2.5, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void Ppo_PercentByServiceAndNominalPayPerHistoryRecord()
        {
            var h = new Host(4600m);
            // The rate is 4600 up to 15 May and 6900 from 16 May. With May's 23 working days split
            // 11 and 12, the expected base is 2200 + 3600 = 5800.
            h.Pracownik.Historia[0].Aktualnosc = new FromTo(new Date(2019, 3, 1), new Date(2024, 5, 15));
            h.Historia(new FromTo(new Date(2024, 5, 16), Date.MaxValue), 6900m);
            // Service from 2 May 2019 gives five whole years by May 2024, and the test expects 3 %
            // for that.
            h.Pracownik.Features["WorkStart"] = new Date(2019, 5, 2);
            var element = h.Element<WypElement>("PPO", Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzeniePPO.WyliczWynagrodzeniePPO(ref skladnik, element);

            Assert.Equal(new Percent(0.03m), skladnik.Procent);
            Assert.Equal(4600 / 23.0 * 11 + 6900 / 23.0 * 12, skladnik.Podstawa1.Value, 6);
        }

        /// <summary>Bonuses of 600, 1200 and 1800 paid in January to March count into a 12-month average.</summary>
        internal static WypElementNieobecność UrlopOpiekunczy(Host h)
        {
            // Both settings go on the cached Premia definition, which every bonus element below
            // shares.
            h.Definicja("Premia").Nieobecnosci.ZasilkiPracownicy.Typ = TypPodstawyZasilku.Wynagrodzenie_GsW;
            h.Definicja("Premia").Nieobecnosci.ZasilkiPracownicy.Macierzynskich = true;
            foreach (var miesiac in new[] { 1, 2, 3 })
            {
                var okres = FromTo.Month(new Date(2024, miesiac, 1));
                // Each bonus sits on its own payslip dated at the end of its month and is marked
                // as coming from Dodatek.
                var premia = h.Element<WypElement>("Premia", okres, wyplata: new WyplataRow { Data = okres.To });
                premia.RodzajZrodla = RodzajŹródłaWypłaty.Dodatek;
                Host.Skladnik(premia, 600m * miesiac);
            }
            // The leave runs from Monday 13 to Friday 17 May, five days.
            var urlop = h.Nieobecnosc("Urlop opiekuńczy", new FromTo(new Date(2024, 5, 13), new Date(2024, 5, 17)));
            var element = h.Element<WypElementNieobecność>("Urlop opiekuńczy", urlop.Okres);
            element.Nieobecność = urlop;
            return element;
        }

        [Fact]
        public void FamilyLeave_PaysTheAverageAboveTheCurrentFixedPay()
        {
            var h = new Host(6000m);
            var element = UrlopOpiekunczy(h);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieUrlopRodzinnyOpiekun2.WyliczWynagrodzenieUrlopRodzinnyOpiekun2(ref element, ref skladnik);

            Assert.Equal(5, skladnik.Dni);
            // 3600 of bonuses over 12 months adds 300 to the 6000 fixed pay. The integer division
            // is exact here.
            Assert.Equal(6000 + 3600 / 12, skladnik.Podstawa1.Value, 6);
            // For five of 30 days, the average gives 6300 * 5 / 30 = 1050 and the fixed pay gives
            // 6000 * 5 / 30 = 1000. Their difference is the value of 50.
            Assert.Equal(6300 * 5 / 30, skladnik.Podstawa2.Value, 6);
            Assert.Equal(6000 * 5 / 30, skladnik.Podstawa3.Value, 6);
            Assert.Equal(50m, skladnik.WartoscCy.Value);
            Assert.Contains("Wartość elementu: 50", element.ZapisObliczen);
        }

        [Fact]
        public void MaternityEqualisation_PaysTheDailyBaseForTheDaysUnderTheCap()
        {
            var h = new Host(6000m);
            var urlop = h.Macierzynski(new Date(2024, 5, 20));
            // The birth date goes on the family member that Macierzynski creates, and
            // DataUrodzeniaDziecka is expected to return it.
            urlop.CzlonekRodziny.Urodzony.Data = new Date(2024, 5, 20);
            h.Zasilek(urlop, new FromTo(new Date(2024, 5, 20), Host.Maj.To), 6000m, 2400m, 12);
            var element = h.Element<WypElementDodatekAutomatyczny>("Wyrównanie", Host.Maj);
            var skladnik = Host.Skladnik(element);
            // Equalisation at 100 % over 10 granted days, within a leave running from 20 May.
            var wyrownanie = new WyrownanieZasilku(element, skladnik, RozliczenieUrlopuMacierzyńskiego.Macierzyński, new Percent(1m))
            {
                OkresPrzyslugiwania = urlop.Okres,
                LiczbaPrzyslugujacychDniWyrownania = 10
            };

            wyrownanie.Wylicz();

            Assert.Equal(new Date(2024, 5, 20), wyrownanie.DataUrodzeniaDziecka());
            Assert.Equal(new Percent(1m), skladnik.Procent);
            // The daily base is 6000 / 30 = 200, so 10 days give 2000. The element's period is
            // expected to shrink to those 10 days, 20 to 29 May.
            Assert.Equal((6000.0, 6000.0, 200.0), (skladnik.Podstawa1.Value, skladnik.Podstawa2.Value, skladnik.Podstawa3.Value));
            Assert.Equal(10, skladnik.Dni);
            Assert.Equal(2000m, skladnik.WartoscCy.Value);
            Assert.Equal(new FromTo(new Date(2024, 5, 20), new Date(2024, 5, 29)), element.Okres);
        }

        [Fact]
        public void TopUp_CoversTheLeaveReductionLessTheAllowance()
        {
            var h = new Host();
            var dopelnienie = h.Dopelnienie(1800m, out var skladnik);

            // The 2400 cut less the 1800 allowance leaves 600. The 12 days come from the allowance
            // part.
            Assert.Equal(600m, dopelnienie.Wylicz());

            Assert.Equal((600m, 12), (skladnik.WartoscCy.Value, skladnik.Dni));
            Assert.Equal((-2400.0, 1800.0), (skladnik.Podstawa1.Value, skladnik.Podstawa2.Value));
        }

        [Fact]
        public void PayElements_StoredAndOnThePayslip_EachOnce()
        {
            var h = new Host();
            var zapisana = h.Element<WypElement>("Premia", Host.Maj);
            // storno is not stored but shares the May payslip with element. kwietniowa is for
            // April but paid on a payslip dated 10 May, and Inne has another name.
            var storno = h.Element<WypElement>("Premia", Host.Maj, zapisany: false);
            storno.StanStorna = StanStornaElementu.Storno;
            var kwietniowa = h.Element<WypElement>("Premia", FromTo.Month(new Date(2024, 4, 1)), wyplata: new WyplataRow { Data = new Date(2024, 5, 10) });
            h.Element<WypElement>("Inne", Host.Maj);
            var element = h.Element<WypElement>("PPO", Host.Maj);

            // The first two lookups expect the May Premia elements, stored or only on the payslip,
            // each once and without the April one. The lookup by payment date expects the April
            // one and leaves out the storno element.
            Assert.Equal(new[] { zapisana, storno }, PayrollHelper.GetElements(Host.Maj, h.Pracownik, ["Premia"], element));
            Assert.Equal(new[] { zapisana, storno }, Tools.ElementyWyplaty(element, Host.Maj, ["Premia"]));
            Assert.Equal(new[] { kwietniowa, zapisana }, Tools.ElementyWyplatyAktywne(element, Host.Maj, ["Premia"], TypFiltra.WgDatyWyplaty));
        }

        [Fact]
        public void AllowancesIntoTheBase_SumFlaggedAllowancesCoveringThePeriod()
        {
            var h = new Host();
            var odStycznia = new FromTo(new Date(2024, 1, 1), Date.MaxValue);
            // Stażowy is flagged but starts on 10 May, so it does not cover all of May, and Bez
            // cechy has no flag. Only 400 and 250 are expected, each under its own flag.
            h.Dodatek("Nadgodziny", 400m, odStycznia, "WliczajDoPostawy");
            h.Dodatek("Zdalna", 250m, odStycznia, "WliczajDoPodstawyDodatek");
            h.Dodatek("Stażowy", 100m, new FromTo(new Date(2024, 5, 10), Date.MaxValue), "WliczajDoPostawy");
            h.Dodatek("Bez cechy", 70m, odStycznia);

            Assert.Equal(400, Tools.DodatekDoPostawy(Host.Maj, h.Pracownik).Value);
            Assert.Equal(250, Tools.DodatekDoPostawyDodatek(Host.Maj, h.Pracownik).Value);
        }

        [Fact]
        public void Absences_OfTheEmployeeByNameOrSettlement_AndTheirAllowancesInThePeriod()
        {
            var h = new Host();
            // The leave runs from 15 April to 30 September, so it overlaps May.
            var urlop = h.Macierzynski(new Date(2024, 4, 15));
            h.Nieobecnosc("Urlop opiekuńczy", Host.Maj);
            // The other employee's absence uses the same definition and must not be returned.
            var inny = new Pracownik { Session = h.Session };
            h.Kalend.Nieobecnosci.Add(new Nieobecnosc { Pracownik = inny, Okres = Host.Maj, Definicja = urlop.Definicja });
            // April's allowance lies outside May. Of the two May allowances, the storno one is
            // expected to drop out, which leaves majowy.
            h.Zasilek(urlop, new FromTo(new Date(2024, 4, 15), new Date(2024, 4, 30)), 6000m, 3200m, 16);
            var majowy = h.Zasilek(urlop, Host.Maj, 6000m, 6200m, 31);
            h.Zasilek(urlop, Host.Maj, 6000m, 6200m, 31).StanStorna = StanStornaElementu.Storno;

            var urlopy = Tools.NieobecnosciPracownika(h.Pracownik, Host.Maj, null, ["Urlop macierzyński"]).ToArray();

            Assert.Equal(new[] { urlop }, urlopy);
            Assert.Equal(new[] { urlop }, Tools.NieobecnosciPracownika(h.Pracownik, Host.Maj, [RozliczenieUrlopuMacierzyńskiego.Macierzyński]));
            Assert.Equal(new[] { majowy }, Tools.ZasilkiUrlopow(Host.Maj, urlopy, [RozliczenieUrlopuMacierzyńskiego.Macierzyński]));
        }
    }
}
