/*
 * Fills a payroll component passed by ref. The two Wylicz methods set Podstawa1 through Tools as
 * the sum of the grade's hourly base and the hourly base of a supplied amount, with a 50% or 100%
 * Procent and time taken from the supplement history. The two deduction methods sum the time of
 * work-day zones whose definition has code ZWP and store it as Czas, priced per hour from the
 * grade or from the employee feature. When no ZWP definition exists they return without touching
 * the component.
 */
using Soneta.Kadry;
using Soneta.Place;
using Soneta.Types;
using System.Linq;
using Soneta.Kalend;
using Soneta.Business;

namespace dorbenor.skladnikiplac
{

    public class Wynagrodzenie
    {

        /// <summary>
        /// Both bases use the default TypRozliczenia.Brak, so the norm is that of the element's own
        /// month, with the employment-end fallback.
        /// </summary>
        public static void WyliczWynagrodzenie50(ref WypSkladnik skladnik, WypElementDodatek element, double kwota)
        {
            skladnik.Podstawa1 = Tools.PodstawaNormaKodeksowa(element) + Tools.PodstawaNormaKodeksowaZkwoty(kwota, element);
            skladnik.Procent = new Percent(1, 2);
            skladnik.Czas = element.DodHistoria.Czas;
        }

        /// <summary>
        /// The same settlement type goes to both calls, so the grade base and the amount base are
        /// measured over one period.
        /// </summary>
        public static void WyliczWynagrodzenie100(ref WypSkladnik skladnik, WypElementDodatek element, double kwota, TypRozliczenia rozliczenieDORBENOR = TypRozliczenia.Brak)
        {
            skladnik.Podstawa1 = Tools.PodstawaNormaKodeksowa(element, rozliczenieDORBENOR) + Tools.PodstawaNormaKodeksowaZkwoty(kwota, element, rozliczenieDORBENOR);
            skladnik.Procent = new Percent(decimal.One);
            skladnik.Czas = element.DodHistoria.Czas;
        }

        public static void PotracenieWyjsciePrywatne(ref WypSkladnik skladnik, WypElementDodatekAutomatyczny element)
        {
            KalendModule kalendModule = Soneta.Kalend.KalendModule.GetInstance(element.Session);
            // Only the first definition found for the code is compared against zones.
            DefinicjaStrefy defStrefyWyjsciePrywatne = kalendModule.DefinicjeStref.WgKodu["ZWP"].FirstOrDefault();

            if (defStrefyWyjsciePrywatne == null)
            {
                return;
            }

            // Only days with at least one matching zone are kept; the inner loop then adds every
            // matching zone, including several on one day.
            var dniPracy = element.Pracownik.DniPracy[skladnik.Okres]
               .Where(x => x.Strefy.Count(y => y.Definicja == defStrefyWyjsciePrywatne) > 0);

            Time czas = Time.Zero;

            foreach (var item in dniPracy)
            {
                foreach (var strefa in item.Strefy)
                {
                    if (strefa.Definicja == defStrefyWyjsciePrywatne)
                    {
                        czas += strefa.Czas;
                    }
                }
            }

            skladnik.Podstawa1 = Tools.PodstawaNormaKodeksowa(element, TypRozliczenia.Brak);
            skladnik.Czas = czas;
        }

        public static void PotracenieWyjsciePrywatneTransport(ref WypSkladnik skladnik, WypElementDodatekAutomatyczny element)
        {
            KalendModule kalendModule = Soneta.Kalend.KalendModule.GetInstance(element.Session);
            DefinicjaStrefy defStrefyWyjsciePrywatne = kalendModule.DefinicjeStref.WgKodu["ZWP"].FirstOrDefault();

            if (defStrefyWyjsciePrywatne == null)
            {
                return;
            }

            var dniPracy = element.Pracownik.DniPracy[skladnik.Okres]
               .Where(x => x.Strefy.Count(y => y.Definicja == defStrefyWyjsciePrywatne) > 0);

            Time czas = Time.Zero;

            foreach (var item in dniPracy)
            {
                foreach (var strefa in item.Strefy)
                {
                    if (strefa.Definicja == defStrefyWyjsciePrywatne)
                    {
                        czas += strefa.Czas;
                    }
                }
            }

            // The feature value is taken at the element's period end and parsed in the current
            // culture.
            var stawka = new DoubleCy(decimal.Parse(
                    element.Pracownik.Features.GetHistory("Transportation allowance")[element.Okres.To].ToString() ?? string.Empty
                                                   ));
            var normWymiar = KalkulatorKodeksowy.Norma(element.Okres);
            // With a zero norm the whole feature value is used as the rate, which avoids a division
            // by zero.
            if (normWymiar.Czas.TotalHours == 0)
            {
                skladnik.Podstawa1 = stawka;
                skladnik.Czas = czas;
                return;
            }

            // Example: a value of 400 against a 160-hour norm gives 2.5 per hour for the collected
            // Czas.
            skladnik.Podstawa1 = stawka / normWymiar.Czas.TotalHours;
            skladnik.Czas = czas;
        }
    }
}
