// Stand-in of the host payroll system's API (Soneta.Types): value types with real arithmetic,
// written from the callers in src/. It is not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Kalend;

namespace Soneta.Types
{
    /// <summary>A calendar day. Empty is default(Date) and lies before MinValue.</summary>
    public readonly record struct Date : IComparable<Date>, IComparable
    {
        private readonly DateTime data;

        public static readonly Date Empty = default;
        public static readonly Date MinValue = new(1900, 1, 1);
        public static readonly Date MaxValue = new(9999, 12, 31);

        public Date(int year, int month, int day) => data = new DateTime(year, month, day);
        private Date(DateTime data) => this.data = data.Date;

        public int Year => data.Year;
        public int Month => data.Month;
        internal int Day => data.Day;
        internal DayOfWeek DayOfWeek => data.DayOfWeek;
        internal int Numer => (int)(data.Ticks / TimeSpan.TicksPerDay);

        public Date AddDays(int days) => new(data.AddDays(days));
        public Date AddMonths(int months) => new(data.AddMonths(months));
        public Date AddYears(int years) => new(data.AddYears(years));
        public Date FirstDayYear() => new(Year, 1, 1);
        public Date FirstDayMonth() => new(Year, Month, 1);
        public Date LastDayMonth() => FirstDayMonth().AddMonths(1).AddDays(-1);
        public Date FirstDayQuarter() => new(Year, (Month - 1) / 3 * 3 + 1, 1);
        public YearMonth ToYearMonth() => new(this);

        public int CompareTo(Date other) => data.CompareTo(other.data);
        public int CompareTo(object obj) => CompareTo((Date)obj);
        public static bool operator <(Date a, Date b) => a.data < b.data;
        public static bool operator >(Date a, Date b) => a.data > b.data;
        public static bool operator <=(Date a, Date b) => a.data <= b.data;
        public static bool operator >=(Date a, Date b) => a.data >= b.data;

        public override string ToString() => data.ToString("yyyy-MM-dd");
    }

    public readonly record struct YearMonth(int Year, int Month)
    {
        public YearMonth(Date data) : this(data.Year, data.Month) { }

        public static implicit operator FromTo(YearMonth m) => FromTo.Month(new Date(m.Year, m.Month, 1));

        public override string ToString() => $"{Year:0000}-{Month:00}";
    }

    /// <summary>A range of days, both ends included. Empty is default(FromTo).</summary>
    public readonly record struct FromTo : IEnumerable<Date>
    {
        public static readonly FromTo Empty = default;
        public static readonly FromTo All = new(Date.MinValue, Date.MaxValue);

        public FromTo(Date from, Date to)
        {
            From = from;
            To = to;
        }

        public Date From { get; }
        public Date To { get; }

        public int Days => this == Empty ? 0 : To.Numer - From.Numer + 1;
        public int Months => this == Empty ? 0 : (To.Year - From.Year) * 12 + To.Month - From.Month + 1;
        public int EntireMonths => FullEntireMonth.Months;
        public FromTo FullMonth => new(From.FirstDayMonth(), To.LastDayMonth());
        public bool IsOneMonth => From.Year == To.Year && From.Month == To.Month;

        public FromTo FullEntireMonth
        {
            get
            {
                var from = From.Day == 1 ? From : From.LastDayMonth().AddDays(1);
                var to = To == To.LastDayMonth() ? To : To.FirstDayMonth().AddDays(-1);
                return from <= to ? new FromTo(from, to) : Empty;
            }
        }

        /// <summary>Whole years from From to To.</summary>
        public int Age
        {
            get
            {
                int lata = To.Year - From.Year;
                return To.Month < From.Month || (To.Month == From.Month && To.Day < From.Day) ? lata - 1 : lata;
            }
        }

        public static FromTo Month(Date data) => new(data.FirstDayMonth(), data.LastDayMonth());
        public static FromTo Year(int year) => new(new Date(year, 1, 1), new Date(year, 12, 31));

        public bool Contains(Date data) => this != Empty && From <= data && data <= To;
        public bool Contains(FromTo okres) => this != Empty && From <= okres.From && okres.To <= To;
        public bool IsIntersected(FromTo okres) => Intersection(okres) != Empty;

        public FromTo Intersection(FromTo okres)
        {
            if (this == Empty || okres == Empty)
                return Empty;
            var from = From > okres.From ? From : okres.From;
            var to = To < okres.To ? To : okres.To;
            return from <= to ? new FromTo(from, to) : Empty;
        }

        public static FromTo operator *(FromTo a, FromTo b) => a.Intersection(b);

        public YearMonth ToYearMonth() => To.ToYearMonth();

        public IEnumerator<Date> GetEnumerator()
        {
            if (this == Empty)
                yield break;
            for (var d = From; d <= To; d = d.AddDays(1))
            {
                yield return d;
                if (d == Date.MaxValue)
                    yield break;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => this == Empty ? "(empty)" : $"{From}..{To}";
    }

    /// <summary>A set of day ranges.</summary>
    public class Periods : IEnumerable<FromTo>
    {
        private readonly FromTo[] okresy;

        public static readonly Periods Empty = new([]);

        private Periods(FromTo[] okresy) => this.okresy = okresy;

        public int Count => okresy.Length;

        /// <summary>The range holding that day, else FromTo.Empty.</summary>
        public FromTo this[Date data] => okresy.FirstOrDefault(o => o.Contains(data));

        public static Periods operator +(Periods p, FromTo okres) => new(p.okresy.Append(okres).ToArray());

        /// <summary>Overlapping and back-to-back ranges merged into one.</summary>
        public Periods ToFlat()
        {
            var wynik = new List<FromTo>();
            foreach (var o in okresy.Where(o => o != FromTo.Empty).OrderBy(o => o.From))
            {
                if (wynik.Count > 0 && o.From.Numer <= wynik[^1].To.Numer + 1)
                    wynik[^1] = new FromTo(wynik[^1].From, o.To > wynik[^1].To ? o.To : wynik[^1].To);
                else
                    wynik.Add(o);
            }
            return new Periods(wynik.ToArray());
        }

        public IEnumerator<FromTo> GetEnumerator() => ((IEnumerable<FromTo>)okresy).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A duration or a clock time, in minutes.</summary>
    public readonly record struct Time(int Minutes)
    {
        public static readonly Time Zero = default;
        public static readonly Time Empty = default;

        public Time(int hours, int minutes) : this(hours * 60 + minutes) { }

        public double TotalHours => Minutes / 60.0;

        public static Time operator +(Time a, Time b) => new(a.Minutes + b.Minutes);
        public static Time operator -(Time a, Time b) => new(a.Minutes - b.Minutes);
        public static Time operator *(Time a, double b) => new((int)Math.Round(a.Minutes * b));
        public static bool operator <(Time a, Time b) => a.Minutes < b.Minutes;
        public static bool operator >(Time a, Time b) => a.Minutes > b.Minutes;
        public static bool operator <=(Time a, Time b) => a.Minutes <= b.Minutes;
        public static bool operator >=(Time a, Time b) => a.Minutes >= b.Minutes;

        /// <summary>A rate per hour times the hours.</summary>
        public static DoubleCy operator *(decimal stawka, Time czas) => new((double)stawka * czas.TotalHours);

        public override string ToString() => $"{(Minutes < 0 ? "-" : "")}{Math.Abs(Minutes) / 60}:{Math.Abs(Minutes) % 60:00}";
    }

    /// <summary>A clock range: a start and a length; it may run past midnight.</summary>
    public readonly record struct FromTime
    {
        private const int Doba = 24 * 60;

        public FromTime(Time from, Time time)
        {
            From = from;
            Time = time;
        }

        public FromTime(IStrefaExt strefa) : this(strefa.Od, strefa.Czas) { }

        public Time From { get; }
        public Time Time { get; }

        public bool Contain(Time czas) => From <= czas && czas < From + Time;

        public bool IsIntersection(FromTime other) => Intersection(other).Time > Time.Zero;

        /// <summary>The overlap, trying the other range on the day before, the same day and the day after.</summary>
        public FromTime Intersection(FromTime other)
        {
            var wynik = new FromTime(From, Time.Zero);
            foreach (int przesuniecie in new[] { -Doba, 0, Doba })
            {
                int od = Math.Max(From.Minutes, other.From.Minutes + przesuniecie);
                int @do = Math.Min(From.Minutes + Time.Minutes, other.From.Minutes + przesuniecie + other.Time.Minutes);
                if (@do - od > wynik.Time.Minutes)
                    wynik = new FromTime(new Time(od % Doba), new Time(@do - od));
            }
            return wynik;
        }
    }

    /// <summary>A set of clock ranges, equal by content.</summary>
    public class FromTimes
    {
        private readonly FromTime[] czasy;

        public static readonly FromTimes Empty = new([]);

        private FromTimes(FromTime[] czasy) => this.czasy = czasy;

        public FromTimes Add(FromTime czas) => new(czasy.Append(czas).ToArray());

        /// <summary>Earliest start.</summary>
        public Time From => czasy.Length == 0 ? Time.Zero : new Time(czasy.Min(c => c.From.Minutes));

        /// <summary>From the earliest start to the latest end.</summary>
        public Time Time => czasy.Length == 0 ? Time.Zero : new Time(czasy.Max(c => c.From.Minutes + c.Time.Minutes)) - From;

        /// <summary>Overlapping ranges merged into one.</summary>
        public FromTimes ToFlat()
        {
            var wynik = new List<FromTime>();
            foreach (var c in czasy.OrderBy(c => c.From.Minutes))
            {
                if (wynik.Count > 0 && c.From <= wynik[^1].From + wynik[^1].Time)
                {
                    var koniec = new Time(Math.Max(c.From.Minutes + c.Time.Minutes, wynik[^1].From.Minutes + wynik[^1].Time.Minutes));
                    wynik[^1] = new FromTime(wynik[^1].From, koniec - wynik[^1].From);
                }
                else
                    wynik.Add(c);
            }
            return new FromTimes(wynik.ToArray());
        }

        public static bool operator ==(FromTimes a, FromTimes b) => a.czasy.SequenceEqual(b.czasy);
        public static bool operator !=(FromTimes a, FromTimes b) => !(a == b);
        public override bool Equals(object obj) => obj is FromTimes f && this == f;
        public override int GetHashCode() => czasy.Length;
    }

    /// <summary>A double amount.</summary>
    public readonly record struct DoubleCy(double Value)
    {
        public static readonly DoubleCy Zero = default;

        public DoubleCy(Currency kwota) : this((double)kwota.Value) { }

        public static DoubleCy operator +(DoubleCy a, DoubleCy b) => new(a.Value + b.Value);
        public static DoubleCy operator -(DoubleCy a, DoubleCy b) => new(a.Value - b.Value);
        public static DoubleCy operator *(DoubleCy a, DoubleCy b) => new(a.Value * b.Value);
        public static DoubleCy operator /(DoubleCy a, DoubleCy b) => new(a.Value / b.Value);
        public static DoubleCy operator *(DoubleCy a, double b) => new(a.Value * b);
        public static DoubleCy operator /(DoubleCy a, double b) => new(a.Value / b);
        public static DoubleCy operator *(DoubleCy a, Percent b) => new(a.Value * (double)b.Value);
        public static DoubleCy operator *(DoubleCy stawka, Time czas) => new(stawka.Value * czas.TotalHours);
        public static bool operator <(DoubleCy a, DoubleCy b) => a.Value < b.Value;
        public static bool operator >(DoubleCy a, DoubleCy b) => a.Value > b.Value;
        public static bool operator <=(DoubleCy a, DoubleCy b) => a.Value <= b.Value;
        public static bool operator >=(DoubleCy a, DoubleCy b) => a.Value >= b.Value;

        public static implicit operator DoubleCy(decimal kwota) => new((double)kwota);
        public static implicit operator DoubleCy(Currency kwota) => new(kwota);
        public static implicit operator double(DoubleCy kwota) => kwota.Value;
        public static explicit operator Currency(DoubleCy kwota) => new((decimal)kwota.Value);

        public DoubleCy RoundCy() => new(Math.Round(Value, 2, MidpointRounding.AwayFromZero));

        public override string ToString() => Value.ToString("0.00##");
    }

    /// <summary>A decimal amount.</summary>
    public readonly record struct Currency(decimal Value)
    {
        public static readonly Currency Zero = default;

        public static Currency operator +(Currency a, Currency b) => new(a.Value + b.Value);

        /// <summary>An amount over hours gives the hourly rate.</summary>
        public static DoubleCy operator /(Currency kwota, Time czas) => new((double)kwota.Value / czas.TotalHours);

        public static implicit operator Currency(decimal kwota) => new(kwota);

        public override string ToString() => Value.ToString("0.00");
    }

    public readonly record struct Percent
    {
        public Percent(int num, int den) : this((decimal)num / den) { }
        public Percent(decimal value) => Value = value;

        internal decimal Value { get; }

        public override string ToString() => $"{Value * 100:0.##}%";
    }

    /// <summary>A working-time fraction, such as 1/2.</summary>
    public readonly record struct Fraction(int Num, int Den)
    {
        public double Value => (double)Num / Den;

        public static implicit operator double(Fraction f) => f.Value;

        public override string ToString() => $"{Num}/{Den}";
    }

    [AttributeUsage(AttributeTargets.All)]
    public class CaptionAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the caption argument, so the attribute carries no text, unlike the
        /// host's attribute, which keeps the caption it is given.
        /// </summary>
        public CaptionAttribute(string caption) { }
    }

    public class UnexpectedValueException(object row, string field)
        : Exception($"Unexpected value of {field} in {row}");
}
