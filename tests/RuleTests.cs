/*
 * Each test builds a fresh Host holding an employee, contracts, absences and pay elements,
 * attaches a component to a new element, runs one payroll rule and checks the component's days,
 * bases, value or time, or the rule's own return. The top-up and equalisation rules are objects
 * set up through properties and run by Wylicz, which fills the component. Most other rules are
 * static methods that take the component by ref, so the assertions read the variable after the
 * call. Expected values are written as arithmetic on the setup's figures, so each assertion shows
 * how its number is reached.
 */
using System;
using dorbenor.skladnikiplac.Utils.Enum;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Runtime.Database.Business.TblCodeFiles;
using Soneta.Types;
using Xunit;

namespace dorbenor.skladnikiplac.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void TopUp_MoreThanOneLimitAtOnce_Throws()
        {
            // Judging by the results below, the top-up compares 2400 of pay for the leave's 12
            // days with the 1800 given here, so by default it comes to 600.
            var dopelnienie = new Host().Dopelnienie(1800m, out _);
            dopelnienie.LiczbaPrzyslugujacychDniWyrownaniaWRoku = 10;
            dopelnienie.LiczbaPrzyslugujacychDniWyrownaniaNaDziecko = 10;

            // A yearly limit and a per-child limit set together are rejected rather than one being
            // picked.
            Assert.Throws<InvalidOperationException>(() => dopelnienie.Wylicz());
        }

        [Fact]
        public void TopUp_YearlyLimit_ScalesBothSumsToTheDaysLeft()
        {
            var h = new Host();
            var dopelnienie = h.Dopelnienie(1800m, out var skladnik);
            dopelnienie.LiczbaPrzyslugujacychDniWyrownaniaWRoku = 14;
            var kwiecien = FromTo.Month(new Date(2024, 4, 1));
            // An earlier April top-up used 10 days for 100, and those 10 days count against the
            // yearly 14.
            Host.Skladnik(h.Element<WypElement>("Dopełnienie zasiłku", kwiecien, wyplata: new WyplataRow { Data = kwiecien.To }), 100m, 10);
            // This reversed element's 5 days are not counted as used: with them, 14 - 15 would
            // leave nothing to pay.
            var storno = h.Element<WypElement>("Dopełnienie zasiłku", kwiecien, wyplata: new WyplataRow { Data = kwiecien.To });
            storno.StanStorna = StanStornaElementu.Storno;
            Host.Skladnik(storno, 50m, 5);

            // 14 - 10 paid = 4 of the 12 allowance days: 2400 / 12 * 4 - 1800 / 12 * 4.
            Assert.Equal(800m - 600m, dopelnienie.Wylicz());
            Assert.Equal(4, skladnik.Dni);
            // The bases keep the unscaled 12-day sums, with the pay sum negated, while the days
            // and the value follow the 4 days left.
            Assert.Equal((-2400.0, 1800.0), (skladnik.Podstawa1.Value, skladnik.Podstawa2.Value));
        }

        [Fact]
        public void TopUp_SexThatDoesNotMatch_GivesZero()
        {
            var dopelnienie = new Host().Dopelnienie(1800m, out var skladnik);
            // A top-up set for men gives nothing here, and both the value and the days on the
            // component are zeroed.
            dopelnienie.PlecPracownika = Plec.Mezczyzna;

            Assert.Equal(0m, dopelnienie.Wylicz());
            Assert.Equal((0m, 0), (skladnik.WartoscCy.Value, skladnik.Dni));
        }

        [Fact]
        public void TopUp_NegativeResult_IsKeptOnlyWhenAllowed()
        {
            // 2400 - 3000 = -600, and it is kept because negatives are allowed until switched off.
            var dopelnienie = new Host().Dopelnienie(3000m, out var skladnik);

            Assert.Equal(-600m, dopelnienie.Wylicz());

            // With negatives switched off, the result is clamped to zero, both in the return value
            // and on the component.
            dopelnienie.DopuszczajWartoscUjemna = false;
            Assert.Equal(0m, dopelnienie.Wylicz());
            Assert.Equal(0m, skladnik.WartoscCy.Value);
        }

        [Fact]
        public void TopUp_PerChildLimitOnALeaveWithNoFamilyMember_Throws()
        {
            // The leave has no family member for the per-child limit to count against, so Wylicz
            // throws.
            var dopelnienie = new Host().Dopelnienie(1800m, out _, zDzieckiem: false);
            dopelnienie.LiczbaPrzyslugujacychDniWyrownaniaNaDziecko = 10;

            Assert.Throws<InvalidOperationException>(() => dopelnienie.Wylicz());
        }

        [Fact]
        public void TopUp_PerChildLimits_CountOnlyWhatCameBeforeThePeriod()
        {
            // The leave from 20 March used 42 days before May, more than the 40 allowed.
            var odPoczatku = new Host().Dopelnienie(1800m, out var skladnik, odMiesiaca: 3);
            // March 20–31 and all of April make 12 + 30 = 42 days, two past the limit, so no days
            // and no value remain.
            odPoczatku.LiczbaDniPrzyslugiwaniaOdPoczatkuUrlopuNaDziecko = 40;
            Assert.Equal((0m, 0), (odPoczatku.Wylicz(), skladnik.Dni));

            // Recalculated, the element's own 12 days of May do not count as paid before.
            var naDziecko = new Host().Dopelnienie(1800m, out skladnik);
            // No leave days fall before May, so all 12 May days fit under the limit of 20: 2400 -
            // 1800 = 600. Had the first run's 12 days been counted, only 8 would remain and the
            // result would fall to 400.
            naDziecko.LiczbaPrzyslugujacychDniWyrownaniaNaDziecko = 20;
            naDziecko.Wylicz();
            Assert.Equal((600m, 12), (naDziecko.Wylicz(), skladnik.Dni));
        }

        [Fact]
        public void Equalisation_DayCap_LeavesOnlyItsRemainderAfterEarlierAllowances()
        {
            var h = new Host(6000m);
            // The leave starts on 15 April. Its April allowance covers 16 days and its May
            // allowance all 31.
            var urlop = h.Macierzynski(new Date(2024, 4, 15));
            h.Zasilek(urlop, new FromTo(new Date(2024, 4, 15), new Date(2024, 4, 30)), 6000m, 3200m, 16);
            h.Zasilek(urlop, Host.Maj, 6000m, 6200m, 31);
            var element = h.Element<WypElementDodatekAutomatyczny>("Wyrównanie", Host.Maj);
            var skladnik = Host.Skladnik(element);

            new WyrownanieZasilku(element, skladnik, RozliczenieUrlopuMacierzyńskiego.Macierzyński, new Percent(1m))
            { OkresPrzyslugiwania = urlop.Okres, LiczbaPrzyslugujacychDniWyrownania = 30 }.Wylicz();

            // The 16 April days come off the 30-day cap and leave 14, and the element's period
            // shrinks to the first 14 days of May to match.
            Assert.Equal((30 - 16, 200m * 14), (skladnik.Dni, skladnik.WartoscCy.Value));
            Assert.Equal(new FromTo(new Date(2024, 5, 1), new Date(2024, 5, 14)), element.Okres);
        }

        /// <summary>A contract to January 2024, the next from startDrugiego; the required period is Nov 2023 to Apr 2024.</summary>
        private static WyrownanieZasilku WyrownaniePoPrzerwie(Date startDrugiego, out WypSkladnik skladnik)
        {
            var h = new Host(6000m);
            var pierwszy = h.Pracownik.Historia[0];
            // The first record's validity and contract both end on 31 January, so the gap before
            // startDrugiego is the break that the 7 allowed days are checked against.
            pierwszy.Aktualnosc = pierwszy.Etat.Okres = new FromTo(new Date(2020, 1, 1), new Date(2024, 1, 31));
            h.Historia(new FromTo(startDrugiego, Date.MaxValue), 6000m);
            var urlop = h.Macierzynski(new Date(2024, 5, 20));
            // The allowance runs from 20 May to the month's end, 12 days worth 2400.
            h.Zasilek(urlop, new FromTo(new Date(2024, 5, 20), Host.Maj.To), 6000m, 2400m, 12);
            var element = h.Element<WypElementDodatekAutomatyczny>("Wyrównanie", Host.Maj);
            skladnik = Host.Skladnik(element);
            return new WyrownanieZasilku(element, skladnik, RozliczenieUrlopuMacierzyńskiego.Macierzyński, new Percent(1m))
            {
                OkresPrzyslugiwania = urlop.Okres,
                OkresObowiazkowegoStazu = new FromTo(new Date(2023, 11, 1), new Date(2024, 4, 30)),
                LiczbaDniDopPrzerwyWStazu = 7
            };
        }

        [Fact]
        public void Equalisation_BreakInEmploymentLongerThanAllowed_GivesNothing()
        {
            // Both are set up before either is computed: each checks its own employee's contracts.
            var wyrownaniePoPrzerwie = WyrownaniePoPrzerwie(new Date(2024, 2, 20), out var poPrzerwie);
            // A start on 20 February leaves a break of 1–19 February, 19 days, beyond the 7
            // allowed. A start on 5 February leaves 4 days, and the full 12 days and 2400 are
            // paid.
            var wyrownaniePoDopuszczalnejPrzerwie = WyrownaniePoPrzerwie(new Date(2024, 2, 5), out var poDopuszczalnejPrzerwie);
            wyrownaniePoPrzerwie.Wylicz();
            wyrownaniePoDopuszczalnejPrzerwie.Wylicz();

            Assert.Equal((0, 0m), (poPrzerwie.Dni, poPrzerwie.WartoscCy.Value));
            Assert.Equal((12, 2400m), (poDopuszczalnejPrzerwie.Dni, poDopuszczalnejPrzerwie.WartoscCy.Value));
        }

        /// <summary>
        /// Work starts on 1 May of the given year and the element is for May 2024. Less than one
        /// whole year gives no percent and no base, one year a base at 0 %, two years 2 %, three
        /// years 3 % and five years 4 %.
        /// </summary>
        [Theory]
        [InlineData(2024, 0, 0)]
        [InlineData(2023, 0, 5520)]
        [InlineData(2022, 0.02, 5520)]
        [InlineData(2021, 0.03, 5520)]
        [InlineData(2019, 0.04, 5520)]
        public void Ppo_PercentByYearsSinceWorkStart(int rokStartu, double procent, double podstawa)
        {
            var h = new Host();
            h.Pracownik.Features["WorkStart"] = new Date(rokStartu, 5, 1);
            var element = h.Element<WypElement>("PPO", Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzeniePPO.WyliczWynagrodzeniePPO(ref skladnik, element);

            Assert.Equal(new Percent((decimal)procent), skladnik.Procent);
            Assert.Equal(podstawa, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void FamilyLeave_MonthMoreThanHalfAbsent_IsLeftOutOfTheMonthlyAverage()
        {
            var h = new Host(6000m);
            var element = JobTests.UrlopOpiekunczy(h);
            // 14 of February's 21 working days leave it out of the 12 months; 10 of March's 21 do not.
            h.Nieobecnosc("L4", new FromTo(new Date(2024, 2, 1), new Date(2024, 2, 20)), TypNieobecnosci.Zwolnienie_chorobowe);
            h.Nieobecnosc("L4", new FromTo(new Date(2024, 3, 1), new Date(2024, 3, 14)), TypNieobecnosci.Zwolnienie_chorobowe);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieUrlopRodzinnyOpiekun2.WyliczWynagrodzenieUrlopRodzinnyOpiekun2(ref element, ref skladnik);

            // With February left out, the 600 + 1800 in the expectation are averaged over 11
            // months rather than 12 and then added to the 6000.
            Assert.Equal(6000 + (600 + 1800) / 11.0, skladnik.Podstawa1.Value, 6);
        }

        [Theory]
        [InlineData(2019, 6000 + 1200 / 12)]
        [InlineData(2023, 6000)] // no whole month of 2023: the bonus adds nothing
        public void FamilyLeave_YearlyBonusPaidOnTheLastDayOfTheMonthBefore_OverItsYearsWholeMonths(int rokZatrudnienia, double podstawa)
        {
            var h = new Host(6000m);
            // Employment starts on 15 December of the given year. From 2019 every month of 2023 is
            // whole, so the 1200 bonus adds 1200 / 12 = 100.
            h.Pracownik.Historia[0].Aktualnosc = h.Pracownik.Historia[0].Etat.Okres = new FromTo(new Date(rokZatrudnienia, 12, 15), Date.MaxValue);
            // The bonus for the whole of 2023 is paid on 31 May 2024, the last day of the month
            // before the June leave.
            var premia = h.Element<WypElement>("Premia roczna", FromTo.Year(2023), wyplata: new WyplataRow { Data = new Date(2024, 5, 31) });
            (premia.RodzajZrodla, premia.Definicja.OkresNaliczania.Ilosc, premia.Definicja.Nieobecnosci.ZasilkiPracownicy.Macierzynskich) = (RodzajŹródłaWypłaty.Dodatek, 12, true);
            Host.Skladnik(premia, 1200m);
            var urlop = h.Nieobecnosc("Urlop opiekuńczy", new FromTo(new Date(2024, 6, 10), new Date(2024, 6, 14)));
            var element = h.Element<WypElementNieobecność>("Urlop opiekuńczy", urlop.Okres);
            element.Nieobecność = urlop;
            var skladnik = Host.Skladnik(element);

            WynagrodzenieUrlopRodzinnyOpiekun2.WyliczWynagrodzenieUrlopRodzinnyOpiekun2(ref element, ref skladnik);

            Assert.Equal(podstawa, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void FamilyLeave_CurrentFixedPayAboveTheAverage_PaysNothing()
        {
            var h = new Host(6000m);
            var element = JobTests.UrlopOpiekunczy(h);
            var zasilki = h.Definicja("Dodatek funkcyjny").Nieobecnosci.ZasilkiPracownicy;
            (zasilki.Typ, zasilki.Macierzynskich) = (TypPodstawyZasilku.Wynagrodzenie_GsW, true);
            // This allowance is an unsaved May element, yet it still adds its 600, which gives
            // 6600 of current fixed pay.
            Host.Skladnik(h.Element<WypElement>("Dodatek funkcyjny", Host.Maj, zapisany: false)).Podstawa1 = 600m;
            h.Definicja("Dodatek stażowy").Nieobecnosci.ZasilkiPracownicy.Typ = TypPodstawyZasilku.Wynagrodzenie_GsW; // not for maternity bases
            Host.Skladnik(h.Element<WypElement>("Dodatek stażowy", Host.Maj, zapisany: false)).Podstawa1 = 900m;
            var skladnik = Host.Skladnik(element);

            WynagrodzenieUrlopRodzinnyOpiekun2.WyliczWynagrodzenieUrlopRodzinnyOpiekun2(ref element, ref skladnik);

            // 6600 * 5 / 30 divides exactly to 1100 in integers. Because this current pay is above
            // the average, the value stays zero.
            Assert.Equal(6600 * 5 / 30, skladnik.Podstawa3.Value, 6);
            Assert.Equal(0m, skladnik.WartoscCy.Value);
        }

        [Fact]
        public void FamilyLeave_ElementAmount_ByAllowanceBaseTypeAndSource()
        {
            var h = new Host();
            var element = h.Element<WypElement>("Premia", Host.Maj);
            Host.Skladnik(element, 700m).Podstawa1 = 900m;
            var typ = element.Definicja.Nieobecnosci.ZasilkiPracownicy;

            // Wartosc gives 0, Brutto gives the component's 700 value and Wynagrodzenie_GsW gives
            // the 900 base. Once the source is Dodatek, the same type gives 700.
            typ.Typ = TypPodstawyZasilku.Wartosc;
            Assert.Equal(0m, WynagrodzenieUrlopRodzinnyOpiekun2.KwotaElementu(element));
            typ.Typ = TypPodstawyZasilku.Brutto;
            Assert.Equal(700m, WynagrodzenieUrlopRodzinnyOpiekun2.KwotaElementu(element));
            typ.Typ = TypPodstawyZasilku.Wynagrodzenie_GsW;
            Assert.Equal(900m, WynagrodzenieUrlopRodzinnyOpiekun2.KwotaElementu(element));
            element.RodzajZrodla = RodzajŹródłaWypłaty.Dodatek;
            Assert.Equal(700m, WynagrodzenieUrlopRodzinnyOpiekun2.KwotaElementu(element));
        }

        [Fact]
        public void Overtime50_LightDisability_UsesTheCalendarNormTimesTheFraction()
        {
            var h = new Host(4830m);
            var historia = h.Pracownik.Historia[0];
            // With a light disability degree, the hourly divisor comes from the calendar's 7-hour
            // daily norm, and the 322 passed below is divided by the same 161 hours.
            historia.StopienNiepelnosp.Stopien = StNiepełnosprawności.Lekkiego;
            historia.Etat.Kalendarz = new Kalendarz { NormaDobowa = new Time(7, 0), Strefa = h.Praca };
            var element = h.Element<WypElementDodatek>("Nadgodziny", Host.Maj);
            element.DodHistoria = h.Dodatek("Nadgodziny", 0m, Host.Maj);
            var skladnik = Host.Skladnik(element);

            Wynagrodzenie.WyliczWynagrodzenie50(ref skladnik, element, 322);

            // 23 days of 7 h: 4830 / 161 + 322 / 161.
            Assert.Equal(30 + 2, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void Overtime100_SettlementMonthAfterTheContract_UsesTheContractsLastMonth()
        {
            var h = new Host();
            // The contract ends on 31 May, while OpcjaI settles May against June's norm. The
            // expected 184 hours are May's 23 days of 8 h, which gives 30 + 2.
            h.Pracownik.Historia[0].Etat.Okres = new FromTo(new Date(2019, 3, 1), Host.Maj.To);
            var element = h.Element<WypElementDodatek>("Nadgodziny", Host.Maj);
            element.DodHistoria = h.Dodatek("Nadgodziny", 0m, Host.Maj);
            var skladnik = Host.Skladnik(element);

            Wynagrodzenie.WyliczWynagrodzenie100(ref skladnik, element, 368, TypRozliczenia.OpcjaI);

            Assert.Equal(5520 / 184.0 + 368 / 184.0, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void PrivateExit_WithoutAZwpDefinition_LeavesTheComponentUnchanged()
        {
            var h = new Host();
            var element = h.Element<WypElementDodatekAutomatyczny>("Wyjścia prywatne", Host.Maj);
            var skladnik = Host.Skladnik(element);
            (skladnik.Podstawa1, skladnik.Czas) = (5m, new Time(1, 0));

            // With no ZWP definition, the base of 5 and the 1 hour set above must come back
            // exactly as they went in.
            Wynagrodzenie.PotracenieWyjsciePrywatne(ref skladnik, element);

            Assert.Equal((5.0, new Time(1, 0)), (skladnik.Podstawa1.Value, skladnik.Czas));
        }

        [Fact]
        public void NightAllowance_FromThePlanWhereNothingWasRecorded_LessPartDayAbsences()
        {
            var h = new Host();
            h.Pracownik.Historia[0].Etat.Kalendarz = new Kalendarz { Od = new Time(22, 0), Strefa = h.Praca };
            // The 2-hour exit on 6 May comes off the 23 planned 8-hour days, while the full-day
            // leave on 7 May takes nothing: 184 - 2 = 182.
            h.Nieobecnosc("Wyjście", new FromTo(new Date(2024, 5, 6), new Date(2024, 5, 6))).Czas = new Time(2, 0);
            h.Nieobecnosc("Urlop", new FromTo(new Date(2024, 5, 7), new Date(2024, 5, 7)));
            var element = h.Element<WypElementDodatek>("Dodatek nocny", Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieDodatki.WyliczdodatekNocny(ref skladnik, element);

            Assert.Equal(new Time(23 * 8 - 2, 0), skladnik.Czas);
        }

        [Fact]
        public void SecondShiftAllowance_OngZoneInTheWindow_TakesItsWindowHoursOff()
        {
            var h = new Host();
            var ong = h.Strefa("ONG");
            h.Dzien(new Date(2024, 5, 6), (h.Praca, 14, 6), (ong, 20, 2));
            h.Dzien(new Date(2024, 5, 7), (h.Praca, 14, 8));
            h.Dzien(new Date(2024, 5, 8), (h.Praca, 14, 8), (ong, 21, 1));
            var element = h.Element<WypElementDodatek>("Dodatek II zmiana", Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieDodatki.WyliczdodatekIIzmiana(ref skladnik, element);

            // The expected 7 hours come from these three days alone, after the ONG time inside the
            // window is taken off.
            Assert.Equal(new Time(4 + 3, 0), skladnik.Czas);
        }

        [Fact]
        public void RemoteWorkCosts_DaysOutsideTheElementsPeriod_AreCut()
        {
            var h = new Host();
            // The element covers only 1–15 May, so the 12 working days of 16–31 May come off at 8
            // h each, at 230 / 184 = 1.25 per hour.
            var element = JobTests.PracaZdalna(h, new FromTo(new Date(2024, 5, 1), new Date(2024, 5, 15)));
            var skladnik = Host.Skladnik(element);

            WynagrodzenieKoszyPracyZdalnej.WyliczKosztyPracyZdalnej(ref skladnik, element);

            Assert.Equal(230 - 12 * 8 * 1.25, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void RemoteWorkCosts_AbsencesCutADayOnceAndPartDaysByTheirTime_AtTheMonthsNorm()
        {
            var h = new Host();
            // The first record ends on 15 May and a second one starts on 16 May, so the month is
            // split between two records.
            h.Pracownik.Historia[0].Aktualnosc = new FromTo(new Date(2019, 3, 1), new Date(2024, 5, 15));
            h.Historia(new FromTo(new Date(2024, 5, 16), Date.MaxValue), 5520m);
            h.Nieobecnosc("Urlop", new FromTo(new Date(2024, 5, 20), new Date(2024, 5, 20)));
            // This is a second absence on the same day: 20 May is cut once for 8 h, not twice for
            // 16.
            h.Nieobecnosc("Opieka", new FromTo(new Date(2024, 5, 20), new Date(2024, 5, 20)));
            h.Nieobecnosc("Wyjście", new FromTo(new Date(2024, 5, 21), new Date(2024, 5, 21))).Czas = new Time(2, 0);
            var element = JobTests.PracaZdalna(h, Host.Maj);
            var skladnik = Host.Skladnik(element);

            WynagrodzenieKoszyPracyZdalnej.WyliczKosztyPracyZdalnej(ref skladnik, element);

            // 8 h and 2 h at 230/184, though the record from 16 May holds 96 of May's 184 norm hours.
            Assert.Equal(230 - 10 * 1.25, skladnik.Podstawa1.Value, 6);
        }

        [Fact]
        public void JestAktywny_ReversedOrCorrectedElement_IsNotActive()
        {
            var element = new Host().Element<WypElement>("Premia", Host.Maj);
            // A plain element counts as active. Storno, counter-storno or a correction each make
            // it inactive.
            Assert.True(element.JestAktywny());

            element.StanStorna = StanStornaElementu.Storno;
            Assert.False(element.JestAktywny());
            element.StanStorna = StanStornaElementu.Kontrastorno;
            Assert.False(element.JestAktywny());
            element.StanStorna = StanStornaElementu.Brak;
            element.Korygowany = true;
            Assert.False(element.JestAktywny());
        }

        [Fact]
        public void PayElements_WithoutAnElement_OnlyStoredRows()
        {
            var h = new Host();
            var zapisana = h.Element<WypElement>("Premia", Host.Maj);
            // This unsaved element with the same name and month is left out of the result.
            h.Element<WypElement>("Premia", Host.Maj, zapisany: false);

            Assert.Equal(new[] { zapisana }, PayrollHelper.GetElements(Host.Maj, h.Pracownik, ["Premia"]));
        }
    }
}
