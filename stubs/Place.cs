// Stand-in of the host payroll system's API (Soneta.Place): payslips, their elements and
// components, element definitions and pay settings, written from the callers in src/. It is not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Types;

namespace Soneta.Place
{
    public enum StanStornaElementu { Brak, Storno, Kontrastorno }

    public enum RodzajŹródłaWypłaty { Składnik, Dodatek }

    public enum RodzajSkładnikaWypłaty { Zwykły, DniWolneUrlopowe, DzieńWolnyUrlopowy }

    public enum TypPodstawyZasilku { Brak, Wartosc, Brutto, Wynagrodzenie_GsW }

    public class PlaceModule
    {
        public WypElementTable WypElementy { get; } = new();
        public Konfiguracja Config { get; } = new();

        public static PlaceModule GetInstance(Pracownik pracownik) => StaticsPlaceModule.GetPlace(pracownik.Session);

        /// <summary>The stored payslip elements.</summary>
        public class WypElementTable : List<WypElement>
        {
            public WgDatyKey WgDaty => new(this);
            public WgPracownikKey WgPracownik => new(this);

            public class WgDatyKey(IEnumerable<WypElement> rows) : SubTable<WypElement>(rows.OrderBy(e => e.Data));

            public class WgPracownikKey(IEnumerable<WypElement> rows)
            {
                public SubTable<WypElement> this[Pracownik pracownik] => new(rows.Where(e => e.Pracownik == pracownik));
            }
        }
    }

    public static class StaticsPlaceModule
    {
        public static PlaceModule GetPlace(Session session) => session.Module<PlaceModule>();
    }

    public class Konfiguracja
    {
        public KonfiguracjaWynagrodzen Wynagrodzenia { get; } = new();
    }

    /// <summary>Dated pay settings.</summary>
    public class KonfiguracjaWynagrodzen
    {
        public Historia<decimal> NajniższeWynagrodzenie { get; } = new();
        public Historia<decimal> MinimalnyDochódDeklarowany { get; } = new();
        public Historia<decimal> MinimalnyDochódRozpDział { get; } = new();
    }

    public static class AlgorytmyPłacowe
    {
        /// <summary>The minimum monthly pay in force over that month's norm hours.</summary>
        public static DoubleCy NajniższeWynagrodzenie1h(Pracownik pracownik, Date data, bool normatywna)
        {
            var miesiac = FromTo.Month(data);
            Currency kwota = PlaceModule.GetInstance(pracownik).Config.Wynagrodzenia.NajniższeWynagrodzenie[data];
            return kwota / (normatywna ? KalkulatorKodeksowy.Norma(miesiac) : pracownik.Czasy.Norma(miesiac)).Czas;
        }
    }

    /// <summary>A payslip; an element joins it when its Wyplata is set.</summary>
    public class WyplataRow
    {
        public Date Data { get; set; }
        public List<WypElement> Elementy { get; } = new();
    }

    public class WypElement
    {
        private WyplataRow wyplata;

        public FromTo Okres { get; set; }
        public Pracownik Pracownik { get; set; }
        public DefinicjaElementu Definicja { get; set; }
        public StanStornaElementu StanStorna { get; set; }
        public bool Korygowany { get; set; }
        public RodzajŹródłaWypłaty RodzajZrodla { get; set; }
        public string ZapisObliczen { get; set; }
        public List<WypSkladnik> Skladniki { get; } = new();

        public WyplataRow Wyplata
        {
            get => wyplata;
            set
            {
                wyplata = value;
                value.Elementy.Add(this);
            }
        }

        /// <summary>The payslip's date.</summary>
        public Date Data => Wyplata.Data;
        public PracHistoria PracHistoria => Pracownik[Okres.To];
        public Session Session => Pracownik.Session;
        public PlaceModule Module => PlaceModule.GetInstance(Pracownik);
        public WypSkladnik SkładnikGłówny => Skladniki.FirstOrDefault();
        public decimal Wartosc => Skladniki.Sum(s => s.Wartosc);
        public int Dni => Skladniki.Sum(s => s.Dni);

        public override string ToString() => $"{Definicja.Nazwa} {Okres}";
    }

    public class WypElementDodatek : WypElement
    {
        public FromTo OkresListy { get; set; }
        public DodHistoria DodHistoria { get; set; }
    }

    public class WypElementDodatekAutomatyczny : WypElement
    {
    }

    public class WypElementNieobecność : WypElement
    {
        public Nieobecnosc Nieobecność { get; set; }
    }

    public class WypSkladnik
    {
        public FromTo Okres { get; set; }
        public int Dni { get; set; }
        public Time Czas { get; set; }
        public DoubleCy Podstawa1 { get; set; }
        public DoubleCy Podstawa2 { get; set; }
        public DoubleCy Podstawa3 { get; set; }
        public Percent Procent { get; set; }
        public Currency WartoscCy { get; set; }
        public decimal Wartosc => WartoscCy.Value;
        public RodzajSkładnikaWypłaty Rodzaj { get; set; }
        public Nieobecnosc Nieobecnosc { get; set; }
    }

    public class DefinicjaElementu
    {
        public string Nazwa { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string Algorytm { get; set; }
        public FeatureCollection Features { get; } = new();
        public OkresNaliczania OkresNaliczania { get; } = new();
        public DefinicjaNieobecnosciElementu Nieobecnosci { get; } = new();
    }

    public class OkresNaliczania
    {
        /// <summary>Months the element is accrued over: 0 or 1 monthly, 12 yearly.</summary>
        public int Ilosc { get; set; }
    }

    public class DefinicjaNieobecnosciElementu
    {
        public ZasilkiPracownicy ZasilkiPracownicy { get; } = new();
    }

    /// <summary>How the element counts into the bases of the employee's allowances.</summary>
    public class ZasilkiPracownicy
    {
        public TypPodstawyZasilku Typ { get; set; }
        public bool Macierzynskich { get; set; }
    }
}
