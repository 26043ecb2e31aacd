// Stand-in of the host payroll system's API (Soneta.Kalend): calendars, plans, recorded work days,
// absences and norms, written from the callers in src/. It is not the host.
// Public holidays are left out: a working day is any Monday to Friday.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Place;
using Soneta.Types;

namespace Soneta.Kalend
{
    public enum TypDnia { Pracy, Praca = Pracy, Wolny }

    public enum TypNieobecnosci { Inna, UrlopZasilkowy, UrlopOjcowski, UrlopRodzicielski5, Zwolnienie_chorobowe }

    public enum RozliczenieUrlopuMacierzyńskiego { Brak, Macierzyński }

    public class KalendModule
    {
        public DefinicjeStref DefinicjeStref { get; } = new();
        public Kalendarze Kalendarze { get; } = new();
        public List<Nieobecnosc> Nieobecnosci { get; } = new();
        public NieobecnosciIdx NieobecnosciIdx => new(Nieobecnosci);

        public static KalendModule GetInstance(Session session) => session.Module<KalendModule>();
        public static KalendModule GetInstance(Pracownik pracownik) => GetInstance(pracownik.Session);
    }

    public static class StaticsKalendModule
    {
        public static KalendModule GetKalend(Session session) => KalendModule.GetInstance(session);
    }

    public class DefinicjeStref : List<DefinicjaStrefy>
    {
        public DefinicjeStref WgKodu => this;
        public IEnumerable<DefinicjaStrefy> this[string kod] => this.Where(d => d.Kod == kod);
    }

    public class DefinicjaStrefy
    {
        public string Kod { get; set; }

        /// <summary>Whether time in such a zone counts as time worked.</summary>
        public bool CzasPracy { get; set; } = true;
    }

    public class Kalendarze
    {
        public Kalendarz Standard { get; set; } = new();
    }

    /// <summary>A work calendar: each working day one zone of NormaDobowa from Od.</summary>
    public class Kalendarz
    {
        public Time NormaDobowa { get; set; } = new(8, 0);
        public Time Od { get; set; } = new(8, 0);
        public DefinicjaStrefy Strefa { get; set; } = new() { Kod = "PRACA" };

        internal DzienPlanu Dzien(Date data) => KalkulatorKodeksowy.Roboczy(data)
            ? new DzienPlanu(TypDnia.Pracy, [new StrefaPracy { Definicja = Strefa, Od = Od, Czas = NormaDobowa }])
            : new DzienPlanu(TypDnia.Wolny, []);
    }

    public class CzasDni(int dni, Time czas)
    {
        public int Dni { get; } = dni;
        public Time Czas { get; } = czas;
    }

    /// <summary>The statutory norm: 8 hours on each working day.</summary>
    public static class KalkulatorKodeksowy
    {
        internal static bool Roboczy(Date data) => data.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

        public static CzasDni Norma(FromTo okres) => NormaWym(new Fraction(1, 1), new Time(8, 0), okres);

        public static CzasDni NormaWym(Fraction wymiar, Time normaDobowa, FromTo okres)
        {
            int dni = okres.Count(Roboczy);
            return new CzasDni(dni, normaDobowa * (dni * wymiar.Value));
        }
    }

    /// <summary>Days of a calendar: LoadOkres reads them in, the indexer gives a loaded day or null.</summary>
    public class KalkulatorKalendarza
    {
        private readonly Func<Date, Kalendarz> kalendarz;
        private readonly Dictionary<Date, DzienPlanu> dni = new();

        public KalkulatorKalendarza(Kalendarz kalendarz) : this(_ => kalendarz) { }

        protected KalkulatorKalendarza(Func<Date, Kalendarz> kalendarz) => this.kalendarz = kalendarz;

        public void LoadOkres(FromTo okres)
        {
            foreach (Date d in okres)
                dni[d] = kalendarz(d).Dzien(d);
        }

        public DzienPlanu this[Date data] => dni.GetValueOrDefault(data);

        /// <summary>Working days of the range and their planned time.</summary>
        public CzasDni Norma(FromTo okres)
        {
            var robocze = okres.Select(d => kalendarz(d).Dzien(d)).Where(d => d.Definicja.Typ == TypDnia.Pracy).ToArray();
            return new CzasDni(robocze.Length, robocze.Aggregate(Time.Zero, (czas, d) => czas + d.Czas));
        }
    }

    /// <summary>The employee's plan, from the calendar of the contract in force each day.</summary>
    public class KalkulatorPlanu(Pracownik pracownik) : KalkulatorKalendarza(d => pracownik[d].Etat.Kalendarz)
    {
        protected Pracownik Pracownik { get; } = pracownik;

        public CzasDni NormaKodeksowaWym(Fraction wymiar, Time normaDobowa, YearMonth miesiac) =>
            KalkulatorKodeksowy.NormaWym(wymiar, normaDobowa, miesiac);
    }

    public class KalkulatorPracy(Pracownik pracownik) : KalkulatorPlanu(pracownik)
    {
        /// <summary>The employee's absences overlapping the range; part-day ones only when czesciowe is set.</summary>
        public IEnumerable<Nieobecnosc> Nieobecnosci(FromTo okres, bool czesciowe) =>
            KalendModule.GetInstance(Pracownik).Nieobecnosci
                .Where(n => n.Pracownik == Pracownik && n.Okres.IsIntersected(okres) && (czesciowe || n.Całodzienna()));
    }

    public class CzasyPracownika(Pracownik pracownik)
    {
        public KalkulatorPlanu KalkPlanu { get; } = new(pracownik);
        public KalkulatorPracy KalkPracy { get; } = new(pracownik);

        /// <summary>The employee's own norm, from the plan.</summary>
        public CzasDni Norma(FromTo okres) => KalkPlanu.Norma(okres);
    }

    public class DefinicjaDnia(TypDnia typ)
    {
        public TypDnia Typ { get; } = typ;
    }

    /// <summary>A planned day: its kind and its zones.</summary>
    public class DzienPlanu(TypDnia typ, List<StrefaPracy> strefy) : IEnumerable<IStrefaExt>
    {
        public DefinicjaDnia Definicja { get; } = new(typ);
        public Time OdGodziny => strefy.FirstOrDefault()?.Od ?? Time.Zero;
        internal Time Czas => strefy.Aggregate(Time.Zero, (czas, s) => czas + s.Czas);

        public IEnumerator<IStrefaExt> GetEnumerator() => strefy.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IStrefaExt
    {
        DefinicjaStrefy Definicja { get; }
        Time Od { get; }
        Time Czas { get; }
    }

    public interface ICzasPracyAssembler
    {
        /// <summary>The zone's clock range.</summary>
        static FromTime OkresPracy(StrefaPracy strefa) => new(strefa);
    }

    public class StrefaPracy : IStrefaExt
    {
        public DefinicjaStrefy Definicja { get; set; }
        public Time Od { get; set; }
        public Time Czas { get; set; }
    }

    /// <summary>A recorded work day and its zones in clock order.</summary>
    public class DzienPracy
    {
        public Date Data { get; set; }
        public List<StrefaPracy> Strefy { get; } = new();
        public Time OdGodziny => Strefy.FirstOrDefault()?.Od ?? Time.Zero;

        internal Time Czas => Strefy.Where(s => s.Definicja.CzasPracy).Aggregate(Time.Zero, (czas, s) => czas + s.Czas);
    }

    public class DniPracy : List<DzienPracy>
    {
        /// <summary>The day recorded that day, else null.</summary>
        public DzienPracy this[Date data] => this.FirstOrDefault(d => d.Data == data);

        public IEnumerable<DzienPracy> this[FromTo okres] => this.Where(d => okres.Contains(d.Data));
    }

    public class OkresNieobecności
    {
        public FromTo Okres { get; set; }
    }

    public class Nieobecnosc : OkresNieobecności
    {
        public Pracownik Pracownik { get; set; }
        public DefinicjaNieobecnosci Definicja { get; set; }

        /// <summary>The time of a part-day absence; zero for a whole-day one.</summary>
        public Time Czas { get; set; }

        public NieobecnoscMacierzynska Macierzynski { get; } = new();
        public CzlonekRodziny CzlonekRodziny { get; set; }

        /// <summary>The stored allowance elements of this absence.</summary>
        public IEnumerable<WypElementNieobecność> Elementy =>
            PlaceModule.GetInstance(Pracownik).WypElementy.OfType<WypElementNieobecność>().Where(e => e.Nieobecność == this);

        public bool Całodzienna() => Czas == Time.Zero;

        public override string ToString() => $"{Definicja.Nazwa} {Okres}";
    }

    public class NieobecnoscMacierzynska
    {
        public RozliczenieUrlopuMacierzyńskiego Rozliczenie { get; set; }
    }

    public class DefinicjaNieobecnosci
    {
        public string Nazwa { get; set; }
        public TypNieobecnosci Typ { get; set; }
    }

    /// <summary>One index row per stored absence.</summary>
    public class NieobecnoscIdx(Nieobecnosc nieobecnosc)
    {
        public Nieobecnosc Nieobecnosc { get; } = nieobecnosc;
        public Pracownik Pracownik => Nieobecnosc.Pracownik;
        public DefinicjaNieobecnosci Definicja => Nieobecnosc.Definicja;
        public FromTo Okres => Nieobecnosc.Okres;
    }

    public class NieobecnosciIdx(IEnumerable<Nieobecnosc> nieobecnosci)
    {
        public SubTable<NieobecnoscIdx> WgDefinicja => new(nieobecnosci.Select(n => new NieobecnoscIdx(n)).ToArray());
    }
}

namespace Soneta.Kalend._Pracownik
{
    /// <summary>Time worked in the range: recorded days, the plan where nothing was recorded.</summary>
    public class CzasPracyWorker
    {
        public Pracownik Pracownik { get; set; }
        public FromTo Okres { get; set; }

        public CzasDni Praca
        {
            get
            {
                var dni = Dni().Where(d => d.praca > Time.Zero).ToArray();
                return new CzasDni(dni.Length, dni.Aggregate(Time.Zero, (czas, d) => czas + d.praca));
            }
        }

        public Odchylki Odchylka
        {
            get
            {
                var dni = Dni().ToArray();
                return new Odchylki(
                    dni.Aggregate(Time.Zero, (czas, d) => d.praca > d.plan ? czas + (d.praca - d.plan) : czas),
                    dni.Aggregate(Time.Zero, (czas, d) => d.praca < d.plan ? czas + (d.plan - d.praca) : czas));
            }
        }

        private IEnumerable<(Time praca, Time plan)> Dni()
        {
            var plan = new KalkulatorPlanu(Pracownik);
            plan.LoadOkres(Okres);
            return Okres.Select(d => (Pracownik.DniPracy[d]?.Czas ?? plan[d].Czas, plan[d].Czas));
        }
    }

    /// <summary>Time over (Plus) and under (Minus) the plan.</summary>
    public class Odchylki(Time plus, Time minus)
    {
        public Time Plus { get; } = plus;
        public Time Minus { get; } = minus;
    }
}
