using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;

namespace BravoTec.Testler
{
    /// <summary>
    /// Bir testin kurulum ortamı: geçici kurulum klasörü ve eşsiz ürün kimliği; sonunda klasör,
    /// kurulum dosyaları ve Windows'taki kaldırma kaydı silinir.
    /// </summary>
    public sealed class Ortam : IDisposable
    {
        public readonly string Klasor = Path.Combine(Path.GetTempPath(), "KurulumTest_" + Guid.NewGuid().ToString("N"));
        public readonly string Kimlik = "KurulumTest_" + Guid.NewGuid().ToString("N");
        /// <summary>Motorun (Kurulum.exe) baytları; sürüm kaynağı 1.0.0.0.</summary>
        public static readonly byte[] MotorBaytlari = File.ReadAllBytes(typeof(Motor).Assembly.Location);
        readonly List<string> exeler = new List<string>();
        readonly List<ZipArchive> paketler = new List<ZipArchive>();

        public static KurulumDosyasi Dosya(string ad, DosyaTuru tur = DosyaTuru.Exe, KopyaKurali kural = KopyaKurali.Uzerine, string surum = "") =>
            new KurulumDosyasi { Ad = ad, Hedef = @"{Kurulum}\Program", Tur = tur, Kural = kural, Surum = surum, Boyut = 100 };

        public Manifest ManifestYap(string surum, params KurulumDosyasi[] dosyalar) => new Manifest
        {
            Urun = "Deneme", Surum = surum, Kimlik = Kimlik, VarsayilanKlasor = Klasor,
            BaslatilacakProgram = @"{Kurulum}\Program\Ana.exe", Dosyalar = dosyalar.ToList()
        };

        /// <summary>
        /// Kurulum dosyası yapar (motorun baytları, sonuna ZIP), App gibi Paket.Ac ile açar,
        /// kurulum.xml'i Manifest.Oku ile okur ve üzerlerine bir Motor kurar.
        /// </summary>
        public Motor MotorYap(Manifest m, Dictionary<string, byte[]> icerik)
        {
            var exe = PaketYap(m, icerik);
            var paket = Paket.Ac(exe);
            paketler.Add(paket);
            using (var s = paket.GetEntry("kurulum.xml").Open())
                return new Motor(Manifest.Oku(s), paket, new Gunluk());
        }

        public string PaketYap(Manifest m, Dictionary<string, byte[]> icerik)
        {
            var exe = Klasor + "_" + exeler.Count + ".exe";
            exeler.Add(exe);
            using (var f = File.Create(exe))
            {
                f.Write(MotorBaytlari, 0, MotorBaytlari.Length);
                using (var zip = new ZipArchive(f, ZipArchiveMode.Create))
                {
                    using (var s = zip.CreateEntry("kurulum.xml").Open()) m.Yaz(s);
                    foreach (var d in icerik)
                        using (var s = zip.CreateEntry("dosyalar/" + d.Key).Open()) s.Write(d.Value, 0, d.Value.Length);
                }
            }
            return exe;
        }

        /// <summary>Kısayollar kapalı: Mono'da ortak masaüstü, Başlat menüsü ve başlangıç klasörü yok.</summary>
        public KurulumSecenekleri Secenekler(KurulumTuru tur = KurulumTuru.Tam) =>
            new KurulumSecenekleri { Klasor = Klasor, Tur = tur, Masaustu = false, BaslatMenusu = false, Baslangic = false };

        /// <summary>Kurulum klasöründeki bir dosyanın yolu, örneğin Yol("Program", "Ana.exe").</summary>
        public string Yol(params string[] parcalar) => Path.Combine(new[] { Klasor }.Concat(parcalar).ToArray());

        public void Dispose()
        {
            foreach (var p in paketler) p.Dispose();
            foreach (var e in exeler) File.Delete(e);
            if (Directory.Exists(Klasor)) Directory.Delete(Klasor, true);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Kimlik, false);
        }
    }
}
