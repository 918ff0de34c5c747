using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace BravoTec.Testler
{
    public class KurulumTestleri
    {
        const string KayitAnahtari = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        static readonly byte[] MotorBaytlari = File.ReadAllBytes(typeof(Motor).Assembly.Location);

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
    }
}
