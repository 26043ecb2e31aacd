/*
 * Enumerations for gender (including both), filtering by period or payout date, and a settlement
 * option whose Caption attributes supply the display text.
 */
using Soneta.Types;

namespace dorbenor.skladnikiplac.Utils.Enum
{
    public enum Plec
    {
        Mezczyzna = 0,
        Kobieta = 1,
        Obie = 2
    }
    
    public enum TypFiltra
    {
        WgOkresu,
        WgDatyWyplaty
    }
}

namespace dorbenor.skladnikiplac
{
    public enum TypRozliczenia
    {
        [Caption("Brak")]
        Brak = 0,

        [Caption("Opcja I")]
        OpcjaI = 1,
        
        [Caption("Opcja II")]
        OpcjaII = 2
    }
}
