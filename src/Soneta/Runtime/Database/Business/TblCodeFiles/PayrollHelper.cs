/*
 * Collects the payroll elements of one employee whose definition name is in a given list and whose
 * period overlaps a range. It merges stored elements with those on the payslip of an optional
 * element and returns them as an array.
 */
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Place;
using Soneta.Types;
using System;
using System.Linq;
using static Soneta.Place.PlaceModule;

namespace Soneta.Runtime.Database.Business.TblCodeFiles
{
    public static class PayrollHelper
    {
        public static WypElement[] GetElements(FromTo period, Pracownik emp, string[] elemDefNames,
            WypElement element = null)
        {
            WypElementTable.WgDatyKey indWgDaty = Place.StaticsPlaceModule.GetPlace(emp.Session).WypElementy.WgDaty;
            RowCondition rc = new FieldCondition.In("Definicja.Nazwa", elemDefNames) & new FieldCondition.Equal("Pracownik", emp) &
                RowCondition.IsIntersected("Okres", period);
            var storedElements = indWgDaty[rc];

            // Without an element only stored rows are used. With one, its payslip's matching
            // elements are added, and Union drops any that equal a stored one.
            var payslipElements = element == null ? Enumerable.Empty<WypElement>() : ((WyplataRow)element.Wyplata).Elementy.Where(e => e.Okres.IsIntersected(period)
                && elemDefNames.Contains(e.Definicja.Nazwa));
#pragma warning disable CA1829 // Użyj właściwości Length/Count zamiast wywołania metody Count
            return storedElements.Union(payslipElements).ToArray();
#pragma warning restore CA1829 // Użyj właściwości Length/Count zamiast wywołania metody Count
        }
    }
}
