/*
 * Lowers a remote-work allowance by the pay for planned working days the employee is not at work
 * within the element. Each history record overlapping the list period gets its own clamped period.
 * Over that period it sums the cut time, prices it at the allowance divided by the list norm
 * scaled by the record's job fraction, and adds the result to a running deduction. The allowance
 * minus that deduction becomes the component base.
 */
using System;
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
    public class WynagrodzenieKoszyPracyZdalnej
    {
        public static void WyliczKosztyPracyZdalnej(ref WypSkladnik skladnik, WypElementDodatek element)
        {



            DoubleCy wynagrodzenieZaCzas = DoubleCy.Zero;

            foreach (PracHistoria historia in element.Pracownik.Historia.Where(x => x.Aktualnosc.IsIntersected(element.OkresListy)))
            {


                FromTo okres = element.OkresListy;

                // These checks clamp the period to the overlap of the record and the list period;
                // an empty record start falls back to the list start.
                if (historia.Aktualnosc.From > element.OkresListy.From)
                    okres = new FromTo(historia.Aktualnosc.From, okres.To);
                if (historia.Aktualnosc.From < element.OkresListy.From || historia.Aktualnosc.From == Date.Empty)
                    okres = new FromTo(element.OkresListy.From, okres.To);
                if (historia.Aktualnosc.To < element.OkresListy.To)
                    okres = new FromTo(okres.From, historia.Aktualnosc.To);
                if (historia.Aktualnosc.To > element.OkresListy.To)
                    okres = new FromTo(okres.From, element.OkresListy.To);






                Time czasPracyZdalnejWyciety = Time.Zero;
                KalkulatorPlanu kalkPlanu = new KalkulatorPlanu(element.Pracownik);
                kalkPlanu.LoadOkres(okres);
                // A full day is 480 scaled by the record's job fraction, so 240 at half time.
                Time calyDzien = new Time((int)(480 * historia.Etat.Zaszeregowanie.Wymiar.Value));
                // Only days the plan marks as working days are considered.
                foreach (Date dzien in okres)
                    if (kalkPlanu[dzien].Definicja.Typ == TypDnia.Pracy)
                    {
                        // A day outside the employee's job period on that day, or outside the
                        // element period, is cut as a whole day.
                        if (!element.Pracownik[dzien].Etat.Okres.Contains(dzien))
                        {
                            czasPracyZdalnejWyciety += calyDzien;
                        }
                        else if (!element.Okres.Contains(dzien))
                        {
                            czasPracyZdalnejWyciety += calyDzien;
                        }
                        else
                        {
                            // A whole-day absence cuts the day, a part-day one its own time; the
                            // absences of one day together cut at most the day.
                            Time wycietyDnia = Time.Zero;
                            foreach (Nieobecnosc absence in element.Pracownik.Czasy.KalkPracy.Nieobecnosci(new FromTo(dzien, dzien), true))
                            {

                                if (absence != null)
                                {
                                    wycietyDnia += absence.Całodzienna() ? calyDzien : absence.Czas;

                                }
                            }
                            czasPracyZdalnejWyciety += wycietyDnia < calyDzien ? wycietyDnia : calyDzien;
                        }
                    }


                // The norm covers the whole list period, so a record covering part of the month
                // does not raise the hourly rate.
                Time normaZdalnej = KalkulatorKodeksowy.Norma(element.OkresListy).Czas * historia.Etat.Zaszeregowanie.Wymiar.Value;
                // Example: an allowance of 100 over a 160-hour norm at full time gives 0.625 per
                // hour; 16 cut hours remove 10, leaving a base of 90.
                decimal stawka = element.DodHistoria.Podstawa.Value / (decimal)normaZdalnej.TotalHours;
                wynagrodzenieZaCzas += stawka * czasPracyZdalnejWyciety;

                }

            // The sum of the deductions of all records comes off the allowance once.
            skladnik.Podstawa1 = element.DodHistoria.Podstawa.Value - wynagrodzenieZaCzas;

        }

    }


}
