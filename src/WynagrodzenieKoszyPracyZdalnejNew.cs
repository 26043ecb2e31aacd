/*
 * Computes a remote-work allowance as pay for the hours actually counted. For each history record
 * overlapping the element period, it clamps the period to that overlap and measures work time
 * there with a working-time worker. It prices those hours at the allowance divided by the
 * element-period norm scaled by the record's job fraction. The sum over records becomes the
 * component base.
 */
using System.Linq;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Place;
using Soneta.Business.App;
using Soneta.Types;
using Soneta.Kalend;
using Soneta.Tools;
using Soneta.Core;
using Soneta.Business.UI;
using Soneta.Core.Extensions;
using Soneta.Kasa;
using Soneta.Kasa.Extensions;
using Soneta.Kalend._Pracownik;
namespace dorbenor.skladnikiplac
{
    public class WynagrodzenieKoszyPracyZdalnejNew
    {
        public static void WyliczKosztyPracyZdalnej(ref WypSkladnik skladnik, WypElementDodatek element)
        {
            
            DoubleCy wynagrodzenieZaCzas = DoubleCy.Zero;

            foreach (PracHistoria historia in element.Pracownik.Historia.Where(x => x.Aktualnosc.IsIntersected(element.Okres)))
            {

                var okres = element.Okres;
                if (historia.Aktualnosc.From > element.Okres.From)
                    okres = new FromTo(historia.Aktualnosc.From, okres.To);
                else if (historia.Aktualnosc.From < element.Okres.From || historia.Aktualnosc.From == Date.Empty)
                    okres = new FromTo(element.Okres.From, okres.To);

                if (historia.Aktualnosc.To < element.Okres.To)
                    okres = new FromTo(okres.From, historia.Aktualnosc.To);
                else if (historia.Aktualnosc.To > element.Okres.To)
                    okres = new FromTo(okres.From, element.Okres.To);

                // An empty overlap with the element period skips the record without adding
                // anything.
                var intersection = element.Okres.Intersection(okres);

                if (intersection == FromTo.Empty)
                {
                    continue;
                }

                var czasPracyWorker = new CzasPracyWorker
                {
                    Pracownik = element.Pracownik,
                    Okres = intersection
                };

                // Hours are the work time less the plus deviation plus the minus deviation.
                double skladnikCzasHours = czasPracyWorker.Praca.Czas.TotalHours - czasPracyWorker.Odchylka.Plus.TotalHours + czasPracyWorker.Odchylka.Minus.TotalHours;

                // As in the older variant, the norm is taken over the whole element period, so
                // the rate stays the same across history records.
                Time normaZdalnej = KalkulatorKodeksowy.Norma(element.Okres).Czas * historia.Etat.Zaszeregowanie.Wymiar.Value;
                decimal stawka = element.DodHistoria.Podstawa.Value / (decimal)normaZdalnej.TotalHours;

                // Example: an allowance of 100 over a 160-hour norm at full time, with 80 hours
                // counted, adds 50.
                wynagrodzenieZaCzas += stawka * (decimal)skladnikCzasHours;

            }

            skladnik.Podstawa1 = wynagrodzenieZaCzas;

        }
    }


}
