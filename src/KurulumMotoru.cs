using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace BravoTec
{
    public enum KurulumTuru { Tam, Istemci, Guncelleme }

    /// <summary>
    /// Exe: program dosyası; Bilesen: COM bileşeni (sürümü her zaman denetlenir);
    /// Ayar: ayar dosyası (kaldırmada silinmez).
    /// </summary>
    public enum DosyaTuru { Exe, Bilesen, Ayar }

    /// <summary>
    /// Uzerine: her zaman yazılır; Yeniyse: yalnız daha eski bir sürümün üzerine;
    /// YoksaEkle: yalnız dosya yoksa.
    /// </summary>
    public enum KopyaKurali { Uzerine, Yeniyse, YoksaEkle }

    public enum KisayolYeri { BaslatMenusu, Masaustu, Baslangic }

    /// <summary>
    /// One file of the package. Ad is its path under the package's "dosyalar/" folder; Hedef is
    /// the target folder template ({Kurulum}, {Sistem32}, {OrtakDosyalar}, {Windows}).
    /// </summary>
    public class KurulumDosyasi
    {
        public string Ad = "";
        public string Hedef = "";
        public long Boyut;
        public string Surum = "";
        public DosyaTuru Tur;
        public KopyaKurali Kural;
        public bool Kaydet;
        public bool Istemcide;

        /// <summary>Ad'ın dosya adı kısmı.</summary>
        public string HedefDosyaAdi => Ad.Substring(Ad.LastIndexOfAny(new[] { '\\', '/' }) + 1);
    }

    public class Kisayol
    {
        public string Ad = "";
        public string Hedef = "";
        public string Simge = "";
        public string Aciklama = "";
        public KisayolYeri Yer;
        public bool Istemcide;
    }

    /// <summary>
    /// Setup description (kurulum.xml), read from the package or from beside the uninstall copy.
    /// Unlike KuruluKayit.Oku, a file that cannot be read throws.
    /// </summary>
    public class Manifest
    {
        public string Urun = "";
        public string Surum = "";
        public string Modul = "";
        public string Firma = "";
        public string Web = "";
        public string Destek = "";
        public string Lisans = "";
        public string Kimlik = "";
        public string VarsayilanKlasor = "";
        public string BaslatilacakProgram = "";
        /// <summary>Names separated by ';'.</summary>
        public string KapatilacakProgramlar = "";
        public System.Collections.Generic.List<KurulumDosyasi> Dosyalar = new System.Collections.Generic.List<KurulumDosyasi>();
        public System.Collections.Generic.List<Kisayol> Kisayollar = new System.Collections.Generic.List<Kisayol>();

        public static Manifest Oku(Stream s)
        {
            var x = new XmlSerializer(typeof(Manifest));
            return (Manifest)x.Deserialize(s);
        }

        public static Manifest Oku(string yol)
        {
            using (var f = File.OpenRead(yol)) return Oku(f);
        }

        public void Yaz(Stream s)
        {
            var x = new XmlSerializer(typeof(Manifest));
            x.Serialize(s, this);
        }
    }

    public class KurulumSecenekleri
    {
        public KurulumTuru Tur;
        public string Klasor = "";
        public bool Masaustu = true;
        public bool BaslatMenusu = true;
        public bool Baslangic = true;
        public bool HerkesIcin = true;
    }

    /// <summary>
    /// Saved install record, read back later to remove the software: every file, registered
    /// component, shortcut and shortcut folder the setup created.
    /// </summary>
    public class KuruluKayit
    {
        public string Surum = "";
        public KurulumTuru Tur;
        public string Tarih = "";
        public System.Collections.Generic.List<string> Dosyalar = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> KaydedilenBilesenler = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Kisayollar = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> KisayolKlasorleri = new System.Collections.Generic.List<string>();

        public void Yaz(string yol)
        {
            var s = new XmlSerializer(typeof(KuruluKayit));
            // File.Create truncates an existing record, so each write fully replaces the previous
            // list.
            using (var f = File.Create(yol)) s.Serialize(f, this);
        }

        /// <summary>
        /// Returns null both when the file is absent and when it cannot be read or parsed, so
        /// callers cannot tell the two apart.
        /// </summary>
        public static KuruluKayit Oku(string yol)
        {
            if (!File.Exists(yol)) return null;
            try
            {
                var s = new XmlSerializer(typeof(KuruluKayit));
                using (var f = File.OpenRead(yol)) return (KuruluKayit)s.Deserialize(f);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Details of an install found before setup starts.
    /// </summary>
    public class OncekiKurulum
    {
        public string Klasor = "";
        public string Surum = "";
        public bool EskiKurulumProgrami;
    }

}
