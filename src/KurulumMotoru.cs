using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace BravoTec
{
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
