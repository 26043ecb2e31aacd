/*
 * Computes a PPO contribution component from a percent and a base. The Age of the span from the
 * employee's WorkStart feature date to the first day of the month of the element date selects the
 * percent. The base is the nominal rate of each history record in the element period, weighted by
 * norm days and summed.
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
namespace dorbenor.skladnikiplac
{
    public class WynagrodzeniePPO
    {
        public static void WyliczWynagrodzeniePPO(ref WypSkladnik skladnik, WypElement element)
        {
            var okresDoWyliczenia = new FromTo(
                element.Pracownik.Features.GetDate("WorkStart"),
                element.Data.FirstDayMonth()
                );

            // Cases are tested in order, so an Age of 6 takes 0.04. An Age of 0 returns without
            // setting a base. An Age of 1, or a negative one, sets the base but leaves the percent
            // as it was.
            switch (okresDoWyliczenia.Age)
            {
                case >= 5:
                    skladnik.Procent = new Percent(0.04m);
                    break;

                case >= 3:
                    skladnik.Procent = new Percent(0.03m);
                    break;

                case >= 2:
                    skladnik.Procent = new Percent(0.02m);
                    break;

                case 0:
                    return;

                default:
                    break;

            }

            skladnik.Podstawa1 = NominalneWOkresieZatrudnienia(element.Pracownik, element);


        }

        public static DoubleCy NominalneWOkresieZatrudnienia(Pracownik pracownik, WypElement element)
        {
            DoubleCy zarobek = DoubleCy.Zero;
            foreach (PracHistoria historia in element.Pracownik.Historia.Where(x => x.Aktualnosc.IsIntersected(element.Okres)))
            {
                FromTo okres = element.Okres;
                // The period is clamped to the overlap of the record and the element period; an
                // empty record start falls back to the element start.
                if (historia.Aktualnosc.From > element.Okres.From)
                {
                    okres = new FromTo(historia.Aktualnosc.From, okres.To);
                }
                else if (historia.Aktualnosc.From < element.Okres.From || historia.Aktualnosc.From == Date.Empty)
                {
                    okres = new FromTo(element.Okres.From, okres.To);
                }

                if (historia.Aktualnosc.To < element.Okres.To)
                {
                    okres = new FromTo(okres.From, historia.Aktualnosc.To);
                }
                else if (historia.Aktualnosc.To > element.Okres.To)
                {
                    okres = new FromTo(okres.From, element.Okres.To);
                }

                var normaOkresu = KalkulatorKodeksowy.Norma(element.Okres).Dni;
                var normaPraca = KalkulatorKodeksowy.Norma(okres).Dni;

 
                // Each record adds its rate scaled by its norm days over the element's norm days.
                // Example: a rate of 6000, 20 norm days in the element and 10 in the record give
                // 3000.
                zarobek += historia.Etat.Zaszeregowanie.Stawka.Value / normaOkresu * normaPraca;




            }
            return zarobek;

        }




    }

}
