/*
 * Computes two shift allowances into a payroll component passed by ref: a night allowance and a
 * second-shift allowance. Both take the employee's rate as of the end of the element period and
 * divide it by the calendar norm hours times the job fraction to get an hourly base. They then
 * walk each day of the component period and take the first qualifying zone of the recorded work
 * day, or of the planned day when none is recorded. For each day they add that zone's overlap with
 * a fixed time window, less part-day absences, and store the summed hours in the component's Czas.
 * Both calculators must load the period before days are read from them.
 */
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Place;
using Soneta.Business.App;
using Soneta.Types;
using Soneta.Kalend;
using Soneta.Tools;
using Soneta.Core;
using Soneta.Core.Extensions;
using System.Globalization;
namespace dorbenor.skladnikiplac
{
    public class WynagrodzenieDodatki
    {
        /// <summary>
        /// Days are taken from skladnik.Okres while the rate, norm and job fraction come from
        /// element.Okres, so the two periods need not match.
        /// </summary>
        public static void WyliczdodatekNocny(ref WypSkladnik skladnik, WypElementDodatek element)
        {

            KalkulatorKalendarza kalkulatorKalendarza = new KalkulatorKalendarza(KalendModule.GetInstance(element.Pracownik).Kalendarze.Standard);
            KalkulatorPlanu planPracy = new KalkulatorPlanu(element.Pracownik);

            FromTo okres = skladnik.Okres;

            // Components whose period starts before this fixed cutoff are left untouched.
            if (okres.From < new Date(2018, 8, 1))
                return;

            kalkulatorKalendarza.LoadOkres(okres);

            planPracy.LoadOkres(okres);

            Time czasCalkowity = Time.Zero;
            // The rate is formatted and parsed back with the current culture on both sides, so the
            // decimal separator matches.
            double stawka = double.Parse(element.Pracownik[element.Okres.To].Etat.Zaszeregowanie.Stawka.Value.ToString(CultureInfo.CurrentCulture));

            var normaCzas = kalkulatorKalendarza.Norma(element.Okres);
            // A zero norm leaves the base at zero.
            if (normaCzas.Czas.TotalHours <= 0)
                skladnik.Podstawa1 = 0;
            // Example: a rate of 4000 over a 160-hour norm at full time gives 25 per hour, and at
            // a half fraction the divisor is 80, giving 50. A zero norm makes this division
            // infinite, so the base is only assigned from it when the norm is positive.
            double podstawawyliczenia = stawka / (normaCzas.Czas.TotalHours * element.Pracownik[element.Okres.To].Etat.Wymiar);
            if (normaCzas.Czas.TotalHours > 0)
                skladnik.Podstawa1 = new DoubleCy(podstawawyliczenia);
            skladnik.Procent = new Percent(1, 4);
            foreach (Date d in okres)
            {
                var dzienKalk = planPracy[d];
                var dzienPracy = element.Pracownik.DniPracy[d];
                FromTimes czasSplit = FromTimes.Empty;

                // A recorded work day takes precedence over the plan. In either case the break
                // keeps only the first zone not coded PN, NDO or NP, so later zones of the day are
                // ignored.
                if (dzienPracy != null)
                {
                    foreach (StrefaPracy strefa in dzienPracy.Strefy)
                        if (strefa.Definicja.Kod != "PN" && strefa.Definicja.Kod != "NDO" && strefa.Definicja.Kod != "NP")
                        {
                            czasSplit = czasSplit.Add(new FromTime(strefa));
                            break;
                        }
                }
                else if (dzienKalk != null)
                {
                    foreach (IStrefaExt item in dzienKalk)
                        if (item.Definicja.Kod != "PN" && item.Definicja.Kod != "NDO" && item.Definicja.Kod != "NP")
                        {
                            czasSplit = czasSplit.Add(new FromTime(item));
                            break;

                        }


                }
                czasSplit = czasSplit.ToFlat();
                if (czasSplit != FromTimes.Empty)
                {
                    FromTime timedzien = new FromTime(czasSplit.From, czasSplit.Time);
                    // As in the line above, the second argument is a length, so the window runs
                    // from 22:00 for eight hours, to 06:00.
                    FromTime oknoNocne = new FromTime(new Time(22, 0), new Time(8, 0));
                    if (oknoNocne.IsIntersection(timedzien))
                    {
                        FromTime czescWspolna = oknoNocne.Intersection(timedzien);
                        var noc = oknoNocne.Intersection(czescWspolna);
                        var timenocny = noc.Time;
                        if (timenocny > Time.Zero && timenocny != Time.Empty)
                        {
                            // Only part-day absences reduce the time, whole-day ones are skipped.
                            // Example: a zone from 18:00 lasting 8 hours overlaps the window from
                            // 22:00 to 02:00, 4 hours, and a 1-hour part-day absence leaves 3.
                            foreach (Nieobecnosc o in element.Pracownik.Czasy.KalkPracy.Nieobecnosci(new FromTo(d, d), true))
                            {
                                if (o.Całodzienna())
                                    continue;
                                else
                                    timenocny = timenocny - o.Czas;
                            }
                            czasCalkowity = czasCalkowity + timenocny;
                        }

                    }


                }
            }
            // The total replaces any time already on the component.
            skladnik.Czas = czasCalkowity;



        }

        public static void WyliczdodatekIIzmiana(ref WypSkladnik skladnik, WypElementDodatek element)
        {
            FromTo okres = skladnik.Okres;

            KalkulatorKalendarza kalkulatorKalendarza = new KalkulatorKalendarza(KalendModule.GetInstance(element.Pracownik).Kalendarze.Standard);
            KalkulatorPlanu planPracy = new KalkulatorPlanu(element.Pracownik);

            kalkulatorKalendarza.LoadOkres(okres);

            planPracy.LoadOkres(okres);

            Time czasCalkowity = Time.Zero;

            double stawka = double.Parse(element.Pracownik[element.Okres.To].Etat.Zaszeregowanie.Stawka.Value.ToString(CultureInfo.CurrentCulture));

            var normaCzas = kalkulatorKalendarza.Norma(element.Okres);
            if (normaCzas.Czas.TotalHours <= 0)
                skladnik.Podstawa1 = 0;

            double podstawawyliczenia = stawka / (normaCzas.Czas.TotalHours * element.Pracownik[element.Okres.To].Etat.Wymiar);

            if (normaCzas.Czas.TotalHours > 0)
                skladnik.Podstawa1 = new DoubleCy(podstawawyliczenia);

            skladnik.Procent = new Percent(1, 5);

            foreach (Date d in okres)
            {
                var dzienKalk = planPracy[d];
                // The range starts at 12:00 and lasts 2 h 01 min, so only shifts starting between
                // 12:00 and 14:01 count for this allowance.
                FromTime godziny = new FromTime(new Time(12,0), new Time(02, 01));
                var dzienPracy = element.Pracownik.DniPracy[d];
                FromTimes czasSplit = FromTimes.Empty;

                // As for the night allowance, a recorded day wins over the plan, but here only PN
                // zones are passed over.
                if (dzienPracy != null && godziny.Contain(dzienPracy.OdGodziny))
                {
                    foreach (StrefaPracy strefa in dzienPracy.Strefy)
                        if (strefa.Definicja.Kod != "PN")
                        {
                            czasSplit=czasSplit.Add(new FromTime(strefa));
                            break;
                        }
                }
                else if (dzienKalk != null && godziny.Contain(dzienKalk.OdGodziny))
                {
                    foreach (IStrefaExt item in dzienKalk)
                        if (item.Definicja.Kod != "PN")
                        {
                            czasSplit = czasSplit.Add(new FromTime(item));
                            break;

                        }


                }
                czasSplit = czasSplit.ToFlat();
                if (czasSplit != FromTimes.Empty)
                {

                    FromTime timedzien = new FromTime(czasSplit.From, czasSplit.Time);
                    // The window runs from 18:00 for four hours, to 22:00. Example: a shift from
                    // 14:00 lasting 8 hours ends at 22:00 and overlaps it for 4 hours.
                    FromTime oknoIIzmiany = new FromTime(new Time(18,0), new Time(04,0));
                    if (oknoIIzmiany.IsIntersection(timedzien))
                    {
                        FromTime czescWspolna = oknoIIzmiany.Intersection(timedzien);
                        var wOknie = oknoIIzmiany.Intersection(czescWspolna);
                        var czasIIzmiany = wOknie.Time;
                        if (czasIIzmiany > Time.Zero && czasIIzmiany != Time.Empty)
                        {

                            foreach (Nieobecnosc o in element.Pracownik.Czasy.KalkPracy.Nieobecnosci(new FromTo(d, d), true))
                            {
                                
                                if (o.Całodzienna())
                                    continue;
                                else
                                    czasIIzmiany = czasIIzmiany - o.Czas;


                            }

                            // Planned days keep the time left after absences, while recorded days
                            // are cut further by their ONG zones. Example: an ONG zone from 20:00
                            // to 21:00 lowers the 4 hours to 3.
                            if (dzienPracy == null)
                            {
                                czasCalkowity = czasCalkowity + czasIIzmiany;
                                
                            }
                           
                            else
                            {
                                // Each ONG zone overlapping the window subtracts its own overlap
                                // with the window.
                                foreach (StrefaPracy strefa in dzienPracy.Strefy)
                                {
                                    if (strefa.Definicja.Kod == "ONG")
                                        if (oknoIIzmiany.IsIntersection(ICzasPracyAssembler.OkresPracy(strefa)))
                                        {

                                            FromTime strefaWOknie = oknoIIzmiany.Intersection(ICzasPracyAssembler.OkresPracy(strefa));
                                            czasIIzmiany = czasIIzmiany - oknoIIzmiany.Intersection(strefaWOknie).Time;

                                        }

                                }
                                
                                czasCalkowity = czasCalkowity + czasIIzmiany;
                            }




                        }

                    }


                }

            }
            skladnik.Czas = czasCalkowity;

        }






        
    }





}
