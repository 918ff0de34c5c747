using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace BravoTec.Testler
{
    public class KurulumTestleri
    {
        const string KayitAnahtari = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        static readonly byte[] MotorBaytlari = Ortam.MotorBaytlari;

        static byte[] Metin(string s) => Encoding.UTF8.GetBytes(s);

        [Fact]
        public void TamKurulumVeKaldirma()
        {
            using (var o = new Ortam())
            {
                var bilesen = Ortam.Dosya(@"Program\Bilesen.dll", DosyaTuru.Bilesen, surum: "1.0.0.0");
                bilesen.Kaydet = true;
                var m = o.ManifestYap("2.0", Ortam.Dosya(@"Program\Ana.exe"), bilesen,
                                      Ortam.Dosya(@"Program\ayar.ini", DosyaTuru.Ayar, KopyaKurali.YoksaEkle));
                var motor = o.MotorYap(m, new Dictionary<string, byte[]>
                {
                    ["Program/Ana.exe"] = Metin("ana"), ["Program/Bilesen.dll"] = MotorBaytlari, ["Program/ayar.ini"] = Metin("[ayar]")
                });

                motor.Kur(o.Secenekler());

                Assert.Equal("ana", File.ReadAllText(o.Yol("Program", "Ana.exe")));
                Assert.Equal("[ayar]", File.ReadAllText(o.Yol("Program", "ayar.ini")));
                Assert.Equal(3, motor.KopyalananSayisi);
                Assert.Equal(1, motor.KaydedilenSayisi);
                var kayit = KuruluKayit.Oku(o.Yol("Kurulum", "kurulu.xml"));
                Assert.Equal(3, kayit.Dosyalar.Count);
                Assert.Single(kayit.KaydedilenBilesenler);
                var onceki = motor.OncekiKurulumuBul();
                Assert.Equal(o.Klasor, onceki.Klasor);
                Assert.False(onceki.EskiKurulumProgrami);

                // Kaldırma kopyası gibi: paket yok, kurulum.xml kaldırma klasöründen okunur
                var kaldirma = new Motor(Manifest.Oku(o.Yol("Kurulum", "kurulum.xml")), null, new Gunluk());
                kaldirma.Kaldir(o.Klasor);

                Assert.False(File.Exists(o.Yol("Program", "Ana.exe")));
                Assert.False(File.Exists(o.Yol("Program", "Bilesen.dll")));
                Assert.True(File.Exists(o.Yol("Program", "ayar.ini")));
                Assert.Null(Registry.LocalMachine.OpenSubKey(KayitAnahtari + o.Kimlik));
            }
        }

        [Fact]
        public void IstemciKurulumuYalnizIstemcideOlanlari()
        {
            using (var o = new Ortam())
            {
                var ana = Ortam.Dosya(@"Program\Ana.exe");
                ana.Istemcide = true;
                var motor = o.MotorYap(o.ManifestYap("1.0", ana, Ortam.Dosya(@"Program\Sunucu.exe")),
                    new Dictionary<string, byte[]> { ["Program/Ana.exe"] = Metin("ana"), ["Program/Sunucu.exe"] = Metin("sunucu") });

                Assert.Equal(100, motor.GerekliAlan(KurulumTuru.Istemci));
                Assert.Equal(200, motor.GerekliAlan(KurulumTuru.Tam));
                motor.Kur(o.Secenekler(KurulumTuru.Istemci));

                Assert.True(File.Exists(o.Yol("Program", "Ana.exe")));
                Assert.False(File.Exists(o.Yol("Program", "Sunucu.exe")));
            }
        }

        [Fact]
        public void GuncellemeYedekAlirAyariVeYeniBileseniKorur()
        {
            using (var o = new Ortam())
            {
                var ayar = Ortam.Dosya(@"Program\ayar.ini", DosyaTuru.Ayar, KopyaKurali.YoksaEkle);
                var ilk = o.MotorYap(o.ManifestYap("1.0", Ortam.Dosya(@"Program\Ana.exe"), Ortam.Dosya(@"Program\Eski.exe"), ayar,
                                                   Ortam.Dosya(@"Program\Bilesen.dll", DosyaTuru.Bilesen, surum: "1.0.0.0")),
                    new Dictionary<string, byte[]>
                    {
                        ["Program/Ana.exe"] = Metin("v1"), ["Program/Eski.exe"] = Metin("eski"),
                        ["Program/ayar.ini"] = Metin("[varsayilan]"), ["Program/Bilesen.dll"] = MotorBaytlari
                    });
                ilk.Kur(o.Secenekler());
                File.WriteAllText(o.Yol("Program", "ayar.ini"), "[kullanici]");

                // Yeni paket Eski.exe'yi artık taşımıyor; bileşeni diskteki 1.0.0.0'dan eski
                var yeni = o.MotorYap(o.ManifestYap("2.0", Ortam.Dosya(@"Program\Ana.exe"), ayar,
                                                    Ortam.Dosya(@"Program\Bilesen.dll", DosyaTuru.Bilesen, surum: "0.9.0.0")),
                    new Dictionary<string, byte[]>
                    {
                        ["Program/Ana.exe"] = Metin("v2"), ["Program/ayar.ini"] = Metin("[varsayilan]"), ["Program/Bilesen.dll"] = Metin("eski bilesen")
                    });
                yeni.Kur(o.Secenekler(KurulumTuru.Guncelleme));

                Assert.Equal("v2", File.ReadAllText(o.Yol("Program", "Ana.exe")));
                Assert.StartsWith(o.Yol("Yedek", "Kurulum_"), yeni.YedekKlasoru);
                Assert.Equal("v1", File.ReadAllText(Path.Combine(yeni.YedekKlasoru, "Program", "Ana.exe")));
                Assert.Equal("[kullanici]", File.ReadAllText(o.Yol("Program", "ayar.ini")));
                Assert.Equal(MotorBaytlari, File.ReadAllBytes(o.Yol("Program", "Bilesen.dll")));
                Assert.Equal(2, yeni.KorunanSayisi);

                Assert.Contains(KuruluKayit.Oku(o.Yol("Kurulum", "kurulu.xml")).Dosyalar, d => d.EndsWith("Eski.exe"));
                yeni.Kaldir(o.Klasor);
                Assert.False(File.Exists(o.Yol("Program", "Eski.exe")));
            }
        }

        [Fact]
        public void OnarimAyniSurumuYenidenYazar()
        {
            using (var o = new Ortam())
            {
                var m = o.ManifestYap("1.0", Ortam.Dosya(@"Program\Bilesen.dll", DosyaTuru.Bilesen, surum: "1.0.0.0"));
                var icerik = new Dictionary<string, byte[]> { ["Program/Bilesen.dll"] = MotorBaytlari };
                o.MotorYap(m, icerik).Kur(o.Secenekler());

                var yalin = o.MotorYap(m, icerik);
                yalin.Kur(o.Secenekler());
                Assert.Equal(1, yalin.KorunanSayisi);

                var onarim = o.MotorYap(m, icerik);
                onarim.Kur(o.Secenekler(), true);
                Assert.Equal(0, onarim.KorunanSayisi);
                Assert.Equal(1, onarim.KopyalananSayisi);
            }
        }

        [Fact]
        public void HataliKurulumGeriAlinir()
        {
            using (var o = new Ortam())
            {
                Directory.CreateDirectory(o.Yol("Program"));
                File.WriteAllText(o.Yol("Program", "Ana.exe"), "onceki");
                var yeni = Ortam.Dosya(@"Yeni.exe");
                yeni.Hedef = @"{Kurulum}\Yeni";
                // Paket Eksik.dll'i taşımıyor
                var motor = o.MotorYap(o.ManifestYap("2.0", Ortam.Dosya(@"Program\Ana.exe"), yeni, Ortam.Dosya(@"Program\Eksik.dll")),
                    new Dictionary<string, byte[]> { ["Program/Ana.exe"] = Metin("v2"), ["Yeni.exe"] = Metin("yeni") });

                Assert.Throws<InvalidOperationException>(() => motor.Kur(o.Secenekler()));

                Assert.Equal("onceki", File.ReadAllText(o.Yol("Program", "Ana.exe")));
                Assert.False(Directory.Exists(o.Yol("Yeni")));
                Assert.False(Directory.Exists(o.Yol("Yedek")));
                Assert.False(File.Exists(o.Yol("Program", "Ana.exe.pspeski")));
            }
        }

        [Fact]
        public void OncekiKurulumBulunur()
        {
            using (var o = new Ortam())
            {
                var m = o.ManifestYap("1.0", Ortam.Dosya(@"Program\Ana.exe"));
                var motor = o.MotorYap(m, new Dictionary<string, byte[]> { ["Program/Ana.exe"] = MotorBaytlari });
                motor.Kur(o.Secenekler());
                Assert.Equal("1.0", motor.OncekiKurulumuBul().Surum);

                // Kayıttaki klasör yoksa kayda güvenilmez
                Directory.Delete(o.Klasor, true);
                Assert.Null(motor.OncekiKurulumuBul());

                // Kayıt yok, varsayılan klasörde ana program var: eski kurulum programıyla kurulmuş
                Registry.LocalMachine.DeleteSubKeyTree(KayitAnahtari + o.Kimlik);
                Directory.CreateDirectory(o.Yol("Program"));
                File.WriteAllBytes(o.Yol("Program", "Ana.exe"), MotorBaytlari);
                var eski = motor.OncekiKurulumuBul();
                Assert.True(eski.EskiKurulumProgrami);
                Assert.Equal(o.Klasor, eski.Klasor);
                Assert.Equal("1.0.0", eski.Surum);
            }
        }

        [Fact]
        public void AcikProgramlarBulunur()
        {
            using (var o = new Ortam())
            {
                var m = o.ManifestYap("1.0");
                m.KapatilacakProgramlar = "sleep.exe; ";
                var motor = o.MotorYap(m, new Dictionary<string, byte[]>());
                var p = Process.Start("sleep", "30");
                try { Assert.Contains(motor.AcikProgramlar(o.Klasor), x => x.Id == p.Id); }
                finally { p.Kill(); }
            }
        }
    }
}
