using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BravoTec.Testler
{
    public class KuralTestleri
    {
        [Fact]
        public void PaketMotoruAyirirBozukPaketiReddeder()
        {
            using (var o = new Ortam())
            {
                var exe = o.PaketYap(o.ManifestYap("1.0"), new Dictionary<string, byte[]>());
                var motor = exe + ".motor";
                Paket.YalnizMotoruYaz(exe, motor);
                Assert.Equal(Ortam.MotorBaytlari, File.ReadAllBytes(motor));
                Assert.Null(Paket.Ac(motor));
                File.Delete(motor);

                // Eksik indirilmiş kurulum dosyası: ZIP'in sonu kesik
                var baytlar = File.ReadAllBytes(exe);
                File.WriteAllBytes(exe, new List<byte>(baytlar).GetRange(0, baytlar.Length - 30).ToArray());
                Assert.Throws<InvalidDataException>(() => Paket.Ac(exe));
            }
        }

        [Fact]
        public void GunlukOncekiSatirlariBaglananDosyayaTasir()
        {
            var klasor = Path.Combine(Path.GetTempPath(), "GunlukTest_" + System.Guid.NewGuid().ToString("N"));
            try
            {
                var log = new Gunluk();
                log.Yaz("bir");
                log.DosyayaBagla(Path.Combine(klasor, "gecici.log"));
                log.Yaz("iki");
                log.DosyayaBagla(Path.Combine(klasor, "Kurulum", "Gunluk", "kurulum.log"));
                log.Yaz("uc");

                var ilk = File.ReadAllText(Path.Combine(klasor, "gecici.log"));
                Assert.Contains("bir", ilk);
                Assert.Contains("iki", ilk);
                Assert.DoesNotContain("uc", ilk);
                Assert.Equal(3, File.ReadAllLines(log.Dosya).Length);
                Assert.EndsWith("uc", File.ReadAllLines(log.Dosya)[2]);
            }
            finally { Directory.Delete(klasor, true); }
        }
    }
}
