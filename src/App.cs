using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows;

namespace BravoTec;

/// <summary>
/// Uygulama başlangıcı.
/// Normal çalışmada: EXE'deki kurulum paketini açar.
/// Kaldırma için: kendini geçici bir klasöre kopyalayıp oradan yeniden açar (kendini silememe sorunu).
/// </summary>
public partial class App : Application
{
    public static Dictionary<string, string> Arg = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bu çalışan dosyanın tam yolu.</summary>
    public static string Exe => Process.GetCurrentProcess().MainModule!.FileName!;

    private static Mutex? tekKopya;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        foreach (var a in e.Args)
        {
            var k = a.TrimStart('/', '-');
            int eq = k.IndexOf('=');
            // "/klasor=C:\x" gives key "klasor", value "C:\x"; a switch without '=' is stored with
            // an empty value, and a later duplicate overwrites an earlier one.
            if (eq > 0) Arg[k.Substring(0, eq)] = k.Substring(eq + 1).Trim('"');
            else Arg[k] = "";
        }

        // Aynı anda iki kurulum çalışmasın
        tekKopya = new Mutex(true, @"Global\PSPforSQL_Kurulum", out bool ilk);
        // The temporary copy started for uninstall carries /gecici, so it is let through even if
        // the mutex is still held.
        if (!ilk && !Arg.ContainsKey("gecici"))
        {
            Mesaj.Goster(null, MesajTuru.Uyari, "Kurulum zaten çalışıyor",
                "Başka bir PSPforSQL kurulum penceresi açık. Önce onu kapatınız.");
            Shutdown(2);
            return;
        }

        // Kurulum bilgisi: önce paketten, paket yoksa EXE'nin yanındaki kurulum.xml dosyasından.
        Manifest? m = null;
        ZipArchive? paket = null;
        try
        {
            paket = Paket.Ac(Exe);
            if (paket != null)
            {
                using var s = paket.GetEntry("kurulum.xml")?.Open()
                              ?? throw new InvalidDataException("kurulum.xml yok");
                m = Manifest.Oku(s);
            }
            else
            {
                var d = Path.Combine(Path.GetDirectoryName(Exe)!, "kurulum.xml");
                if (File.Exists(d)) m = Manifest.Oku(d);
            }
        }
        catch (Exception hata)
        {
            Mesaj.Goster(null, MesajTuru.Hata, "Kurulum dosyası okunamadı",
                "Kurulum dosyası eksik indirilmiş ya da bozulmuş olabilir. Dosyayı yeniden indirip deneyiniz.\n\nAyrıntı: " + hata.Message);
            Shutdown(3);
            return;
        }

        if (m == null)
        {
            Mesaj.Goster(null, MesajTuru.Hata, "Kurulum paketi bulunamadı",
                "Bu dosya tek başına çalıştırılamaz; BravoTec Hazırlayıcı ile oluşturulmuş kurulum dosyasını kullanınız.");
            Shutdown(3);
            return;
        }

        // Kaldırma: motoru ve kurulum.xml'i geçici klasöre kopyala, oradan devam et.
        if (paket == null && !Arg.ContainsKey("gecici"))
        {
            // The parent of the engine's own folder is passed on as /klasor, so the uninstall
            // targets the install root rather than the folder holding the running copy.
            string? hedef = Path.GetDirectoryName(Path.GetDirectoryName(Exe));
            string gecici = Path.Combine(Path.GetTempPath(), "BravoTec_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(gecici);
            // The copy runs from the temp folder so the install folder, including this EXE, can be
            // deleted during uninstall.
            File.Copy(Exe, Path.Combine(gecici, "BravoTec.exe"));
            File.Copy(Path.Combine(Path.GetDirectoryName(Exe)!, "kurulum.xml"), Path.Combine(gecici, "kurulum.xml"));
            // The mutex is released before the copy starts; otherwise the new process would see
            // the mutex as taken, and it relies on /gecici to skip the single-instance check.
            tekKopya!.ReleaseMutex();
            Process.Start(new ProcessStartInfo(Path.Combine(gecici, "BravoTec.exe"),
                $"/kaldir /gecici \"/klasor={hedef}\"") { UseShellExecute = true });
            Shutdown(0);
            return;
        }

        // Sessiz kurulum
        if (Arg.ContainsKey("sessiz") && paket != null)
        {
            Shutdown(SessizKur(m, paket));
            return;
        }

        var pencere = new MainWindow(m, paket);
        MainWindow = pencere;
        pencere.Show();
    }

    private static int SessizKur(Manifest m, ZipArchive paket)
    {
        var gunluk = new Gunluk();
        var motor = new Motor(m, paket, gunluk);
        var onceki = motor.OncekiKurulumuBul();
        var s = new KurulumSecenekleri
        {
            Klasor = Arg.TryGetValue("klasor", out var k) && k != "" ? k : (onceki?.Klasor ?? m.VarsayilanKlasor),
            Tur = Arg.TryGetValue("tur", out var t) && Enum.TryParse<KurulumTuru>(t, ignoreCase: true, out var kt)
                  ? kt : (onceki != null ? KurulumTuru.Guncelleme : KurulumTuru.Tam),
        };
        try
        {
            // The log is placed under the target folder, so it is attached only after the folder
            // is decided; a folder that cannot be made ends with exit code 1 like any other error.
            gunluk.DosyayaBagla(Path.Combine(s.Klasor, "Kurulum", "Gunluk", $"Kurulum_{DateTime.Now:yyyyMMdd_HHmmss}.log"));
            // Any running program of the package or of the close list stops the install with exit
            // code 4 after logging the first one.
            foreach (var p in motor.AcikProgramlar(s.Klasor))
            {
                gunluk.Yaz("Açık program: " + p.ProcessName);
                return 4;
            }
            motor.Kur(s, false);
            // 3010 tells the caller a restart is needed, 0 plain success, 1 an error.
            return motor.YenidenBaslatmaGerekli ? 3010 : 0;
        }
        catch (Exception e)
        {
            gunluk.Yaz("Sessiz kurulum hatası: " + e.Message);
            return 1;
        }
    }
}
