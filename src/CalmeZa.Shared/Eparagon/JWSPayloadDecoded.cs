namespace CalmeZa.Shared.Eparagon.EParagonResponses
{
    // Ładunek JWS e-paragonu (dokument JPK z drukarki fiskalnej). Kwoty to liczby całkowite w tysięcznych.
    public class JWSPayloadDecoded
    {
        public Dokument? Dokument { get; set; }
    }

    public class Dokument
    {
        public Paragon? Paragon { get; set; }
        public Podmiot1? Podmiot1 { get; set; }
    }

    public class Podmiot1
    {
        public string? NazwaPod { get; set; }
        public string? NIP { get; set; }
        public string? NrUnik { get; set; }
        public string? NrEwid { get; set; }
        public AdresPod? AdresPod { get; set; }
    }

    public class AdresPod
    {
        public string? Ulica { get; set; }
        public string? NrDomu { get; set; }
        public string? NrLok { get; set; }
        public string? KodPoczt { get; set; }
        public string? Miejsc { get; set; }
        public string? Poczta { get; set; }
    }

    public class Paragon
    {
        public int NrDok { get; set; }
        public string? NrKasy { get; set; }
        public string? NrParag { get; set; }
        public string? NIP { get; set; }
        public string? Kasjer { get; set; }
        public DateTime ZakSprzed { get; set; }
        public string? Uwagi { get; set; }
        public List<Pozycja>? Pozycja { get; set; }
        public List<StPTU>? StPTU { get; set; }
        public Podsum? Podsum { get; set; }
        public List<Platnosc>? Platnosc { get; set; }
        public List<Przelicz>? Przelicz { get; set; }
        public Opak? Opak { get; set; }
        public Total? Total { get; set; }
        public Taxi? Taxi { get; set; }
        public List<Bilet>? Bilet { get; set; }
        public BlokWolnocl? BlokWolnocl { get; set; }
    }

    public class Pozycja
    {
        public Towar? Towar { get; set; }
        public Rabat? Rabat { get; set; }
        public Zal? Zal { get; set; }
    }

    public class Towar
    {
        public string Nazwa { get; set; } = "";
        public string? Ilosc { get; set; }
        public string? Jm { get; set; }
        public int Cena { get; set; }
        public int Brutto { get; set; }
        public string? IdStPTU { get; set; }
        public bool Oper { get; set; }
        public List<Opis>? Opis { get; set; }
        public Rabat? Rabat { get; set; }
    }

    public class Opis
    {
        public List<string>? Tekst { get; set; }
        public string? KodKreskowy { get; set; }
    }

    public class Rabat
    {
        public string? Nazwa { get; set; }
        public int Wart { get; set; }
        public bool Oper { get; set; }
        public string? Opis { get; set; }
    }

    public class Zal
    {
        public int Wart { get; set; }
        public int Suma { get; set; }
        public string? IdStPTU { get; set; }
        public string? Opis { get; set; }
        public bool Oper { get; set; }
    }

    public class StPTU
    {
        public string? Id { get; set; }
        public int? Wart { get; set; }
    }

    public class Podsum
    {
        public List<SumaNetto>? SumaNetto { get; set; }
        public int SumaBrutto { get; set; }
        public int SumaOpust { get; set; }
        public string? Waluta { get; set; }
    }

    public class SumaNetto
    {
        public string? IdStPTU { get; set; }
        public int Vat { get; set; }
        public int Brutto { get; set; }
    }

    public class Platnosc
    {
        public string Forma { get; set; } = "";
        public int Wart { get; set; }
        public string? Nazwa { get; set; }
        public string? Waluta { get; set; }
        public int? WartWaluty { get; set; }
        public double? KursWal { get; set; }
        public bool Reszta { get; set; }
    }

    public class Przelicz
    {
        public string? Waluta { get; set; }
        public int Wart { get; set; }
        public decimal Kurs { get; set; }
    }

    public class Opak
    {
        public int Wart { get; set; }
        public List<DaneOpak>? DaneOpak { get; set; }
    }

    public class DaneOpak
    {
        public string? Nazwa { get; set; }
        public string? Ilosc { get; set; }
        public int Cena { get; set; }
    }

    public class Total
    {
        public int ZaplZwrot { get; set; }
    }

    public class Taxi
    {
        public string? NrRej { get; set; }
        public string? NrBoczny { get; set; }
        public Kurs? Kurs { get; set; }
    }

    public class Kurs
    {
        public decimal Droga { get; set; }
        public DateTime CzasZ { get; set; }
        public DateTime CzasR { get; set; }
        public CenaUm? CenaUm { get; set; }
    }

    public class CenaUm
    {
        public int Wart { get; set; }
    }

    public class Bilet
    {
        public string? Typ { get; set; }
        public string? Rodzaj { get; set; }
        public string? ImieINazw { get; set; }
        public string? Ulga { get; set; }
        public string? NrKursu { get; set; }
        public string? Zakres { get; set; }
    }

    public class BlokWolnocl
    {
        public List<string>? PortPrzesiadk { get; set; }
        public string? PortDoc { get; set; }
    }
}
