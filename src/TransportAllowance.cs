/*
 * Walks each day of the component's period and adds that day's norm days and hours onto the
 * component. It converts the employee's feature value in force that day into an amount for that
 * day's hours, using the month's norm as divisor. Daily amounts are tallied by value, multiplied
 * back out, summed and rounded to a whole number.
 */
using System;
using System.Collections.Generic;
using Soneta.Business;
using Soneta.Place;
using Soneta.Types;

namespace dorbenor.skladnikiplac
{
    /// <summary>
    /// Computes the monthly transport allowance for a payslip component by prorating a monthly
    /// feature value against the month's working-time norm.
    /// </summary>
    public class TransportAllowance
    {
        /// <summary>
        /// Dni and Czas are incremented, not reset, so they build on any values the component
        /// already holds.
        /// </summary>
        public static DoubleCy Transport_Allowance(WypElementDodatek element, WypSkladnik skladnik)
        {
            FromTo Okres = skladnik.Okres;

            Time wymiarCzasu = Soneta.Kalend.KalkulatorKodeksowy.Norma(Okres.ToYearMonth()).Czas;

            Dictionary<double, int> przydzielonekwoty = new Dictionary<double, int>();
            foreach (var dni in Okres)
            {
                // The feature is read per day, so a change in its history mid-month applies from
                // that day on.
                decimal monthlyTransportAllowance = decimal.Parse(element.Pracownik.Features.GetHistory("Transportation allowance")[dni].ToString() ?? string.Empty);
                Soneta.Kalend.CzasDni r = Soneta.Kalend.KalkulatorKodeksowy.Norma(new FromTo(dni, dni));
                skladnik.Dni += r.Dni;
                skladnik.Czas += r.Czas;
                // Example: a value of 320 over a 160-hour month gives 2 per hour, so an 8-hour day
                // contributes 16.
                double stawka = (DoubleCy)monthlyTransportAllowance / ((DoubleCy)decimal.One * wymiarCzasu);
                DoubleCy kwota = (DoubleCy)decimal.One * r.Czas * stawka;
                if (!przydzielonekwoty.TryAdd(kwota.Value, 1))
                {
                    przydzielonekwoty[kwota.Value]++;
                }
            }

            double sum = 0;
            foreach (var kwota in przydzielonekwoty)
            {
                sum += kwota.Key * kwota.Value;
            }

            return new DoubleCy(Math.Round(sum));
        }
    }
}
