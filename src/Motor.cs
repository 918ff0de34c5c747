/*
 * Installs and uninstalls a product from a zip package, driven by the manifest held in M. Kur
 * resolves each file's target, backs up files it will overwrite, and extracts entries through
 * temporary files. It then registers components with regsvr32, creates shortcuts, drops the
 * uninstaller, writes the Uninstall registry key and finally writes the kurulu.xml record. Every
 * file Kur touches is recorded as an Islem, so any exception rolls those files back in reverse
 * order and removes the empty folders this run created. Kaldir reads kurulu.xml back to undo
 * shortcuts, registrations, files and the registry key. Progress flows out through the Asama,
 * Ilerleme and Satir events, and the counters are never reset, so they add up across calls on one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BravoTec
{
    /// <summary>
    /// Kurulum motoru — arayüzü (WPF) bilmez.
    ///
    ///   Yedek   : üzerine yazılacak her dosyanın önceki hali “yedek” klasörüne
    ///             alınır.
    ///   Kopyala : dosya dosya paketten çıkarılır; üzerine yazılırken önce geçici
    ///             ad, sonra değiştirme; dosya kullanımdaysa Windows yeniden
    ///             başlatılınca değiştirilir.
    ///   Kaydet  : regsvr32 + sonucu denetlenip kurulum günlüğüne yazılır.
    ///   Sonuç   : kurulu.xml — kaldırma bu kayıtla çalışır.
    /// </summary>
    public class Motor
    {
        /// <summary>
        /// Subfolder of the install folder that holds the uninstaller, kurulum.xml and kurulu.xml;
        /// Kaldir's folder cleanup leaves it in place.
        /// </summary>
        public const string KaldirmaKlasoru = "Kurulum";
        public const string KaldirmaProgrami = "BravoTec.exe";
        /// <summary>
        /// M.Kimlik is appended to form the per-product key under HKLM, which OncekiKurulumuBul
        /// reads, WindowsKaydi writes and Kaldir deletes.
        /// </summary>
        private const string KayitAnahtari =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// The flags are OR-ed together by DosyaYaz: 1 | 4 = 5 means replace the target, but only
        /// at the next restart.
        /// </summary>
        private const int MOVEFILE_REPLACE_EXISTING = 1;
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string kaynak, string hedef, int bayrak);

        // ---- Olaylar (arayüz dinler) ----
        /// <summary>Aşama: (numara 0..3, etiket, ayrıntı)</summary>
        public event Action<int, string, string> Asama;
        /// <summary>İlerleme: (yüzde 0..100, dosya adı)</summary>
        public event Action<double, string> Ilerleme;
        /// <summary>
        /// One human-readable line per copied, kept or registered file, shortcut or warning.
        /// </summary>
        public event Action<string> Satir;

        public readonly Manifest M;
        /// <summary>
        /// Package entries are looked up under the "dosyalar/" prefix by DosyaYaz.
        /// </summary>
        private readonly ZipArchive paket;
        public readonly Gunluk Log;

        // ---- İşlem sonuçları ----
        public bool YenidenBaslatmaGerekli { get; private set; }
        public int KopyalananSayisi { get; private set; }
        public int KaydedilenSayisi { get; private set; }
        public int KorunanSayisi { get; private set; }
        /// <summary>
        /// Set by Kur to a timestamped folder, then reset to "" when nothing was backed up or when
        /// installation fails.
        /// </summary>
        public string YedekKlasoru { get; private set; } = "";

        /// <summary>
        /// Non-fatal problems gathered through Uyar; an install can finish with entries here.
        /// </summary>
        public List<string> Uyarilar { get; } = new List<string>();

        /// <summary>
        /// Only stores the references; nothing is opened, read or validated until a method runs.
        /// </summary>
        public Motor(Manifest m, ZipArchive paket, Gunluk log)
        {
            M = m;
            this.paket = paket;
            Log = log;
        }

        // ---- Yollar ----
        /// <summary>
        /// 32 bit sistem klasörü (64 bit Windows'ta SysWOW64).
        /// </summary>
        public static string Sistem32 =>
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

        /// <summary>
        /// Expands the four literal, case-sensitive placeholders; null or empty input comes back
        /// unchanged. Example: "{Kurulum}\Bin" with klasor "C:\App\" gives "C:\App\Bin", because
        /// the trailing backslash is trimmed first.
        /// </summary>
        public string Coz(string yol, string klasor)
        {
            if (string.IsNullOrEmpty(yol)) return yol;
            return yol
                .Replace("{Kurulum}", klasor.TrimEnd('\\'))
                .Replace("{Sistem32}", Sistem32)
                .Replace("{OrtakDosyalar}",
                         Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86))
                .Replace("{Windows}", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        }

        /// <summary>Kurulum türüne göre dosya listesi.</summary>
        public IEnumerable<KurulumDosyasi> KurulacakDosyalar(KurulumTuru tur) =>
            M.Dosyalar.Where(d => tur != KurulumTuru.Istemci || d.Istemcide);

        /// <summary>
        /// Sums the manifest sizes of the files chosen for this type; Istemci keeps only files
        /// flagged Istemcide, and every other type counts all files.
        /// </summary>
        public long GerekliAlan(KurulumTuru tur) =>
            KurulacakDosyalar(tur).Sum(d => d.Boyut);

        // ---- Kurulu sürüm ----
        /// <summary>
        /// Bu ürünün önceki kurulumu var mı? Önce Windows’taki kayıt (manifest
        /// kimliği), yoksa varsayılan klasördeki başlatılacak program.
        /// </summary>
        public OncekiKurulum OncekiKurulumuBul()
        {
            // 1) Manifest kimliği — her kurulum yazar
            using (var anahtar = Registry.LocalMachine.OpenSubKey(KayitAnahtari + M.Kimlik))
            {
                // anahtar is null when the key does not exist, so the ?. makes klasor null and the
                // check below falls through.
                var klasor = anahtar?.GetValue("InstallLocation") as string;
                // A registry entry counts only while its folder still exists; otherwise the
                // default-folder check is tried.
                if (!string.IsNullOrEmpty(klasor) && Directory.Exists(klasor))
                    return new OncekiKurulum
                    {
                        Klasor = klasor,
                        Surum = anahtar.GetValue("DisplayVersion") as string ?? ""
                    };
            }

            // 2) Varsayılan klasördeki program; sürüm exe’den okunur
            var yol = Coz(M.BaslatilacakProgram, M.VarsayilanKlasor);
            // Fallback: the launch program found in the default folder marks an install that has
            // no registry entry, flagged with EskiKurulumProgrami.
            if (File.Exists(yol))
            {
                string s = "";
                // A version read failure still reports the install, just with an empty version.
                try { s = ProgramSurumu(yol); } catch { }
                return new OncekiKurulum { Klasor = M.VarsayilanKlasor, Surum = s, EskiKurulumProgrami = true };
            }
            // null means neither the registry nor the default folder shows an earlier install.
            return null;
        }

        /// <summary>
        /// Dosya sürümü; yapı numarası sıfırsa özel yapı numarası kullanılır.
        /// </summary>
        public static string ProgramSurumu(string yol)
        {
            var v = FileVersionInfo.GetVersionInfo(yol);
            return v.FileBuildPart != 0
                ? $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}"
                : $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FilePrivatePart}";
        }

        /// <summary>
        /// Returns null for an all-zero version or any read error; KopyalanmaliMi then skips the
        /// version comparison and copies.
        /// </summary>
        private static Version SurumOku(string yol)
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(yol);
                if (v.FileMajorPart == 0 && v.FileMinorPart == 0 && v.FileBuildPart == 0 && v.FilePrivatePart == 0)
                    return null;
                return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
            }
            catch { return null; }
        }

        // ---- Açık programlar ----
        /// <summary>
        /// Kurulum sırasında açık olan programlar.
        /// </summary>
        public List<Process> AcikProgramlar(string klasor)
        {
            // Paket manifestindeki exe’ler ve kapatılacak programlar listesindeki
            // adlar; bu işlemin kendisi hariç.
            var adlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are stored without ".exe" because GetProcessesByName expects bare process
            // names.
            foreach (var d in M.Dosyalar)
                if (d.Ad.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    adlar.Add(Path.GetFileNameWithoutExtension(d.Ad));
            // Semicolon-separated list with blanks skipped and extensions stripped, e.g. "
            // Tool.exe ; ;Help" adds "Tool" and "Help"; null counts as empty.
            foreach (var ad in (M.KapatilacakProgramlar ?? "").Split(';'))
                if (ad.Trim() != "")
                    adlar.Add(Path.GetFileNameWithoutExtension(ad.Trim()));

            // The current process is excluded so the installer never reports itself when its name
            // matches a listed exe.
            var kendi = Process.GetCurrentProcess().Id;
            var bulunan = new List<Process>();
            foreach (var ad in adlar)
                foreach (var p in Process.GetProcessesByName(ad))
                    if (p.Id != kendi) bulunan.Add(p);
            // Processes are only found, not closed or killed; the caller decides what to do with
            // them.
            return bulunan;
        }

        // ---- Kurulum ----
        public void Kur(KurulumSecenekleri s, bool onarim = false)
        {
            // Trimming makes the klasor + "\\" prefix tests and Substring(klasor.Length + 1) work.
            // Example: "C:\App\" becomes "C:\App", and "C:\App\Bin\a.dll" gives the relative path
            // "Bin\a.dll".
            var klasor = s.Klasor.TrimEnd('\\');
            // Materialised once so backup, copy, registration and size all see the same list.
            var dosyalar = KurulacakDosyalar(s.Tur).ToList();
            // Each file touched, in order; on failure GeriAl walks this list backwards.
            var yapilan = new List<Islem>();
            var kayit = new KuruluKayit
            {
                Surum = M.Surum, Tarih = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Tur = s.Tur
            };
            string kaldirmaK = Path.Combine(klasor, KaldirmaKlasoru);
            // Önceki kurulumun kaydı (varsa)
            var onceki = KuruluKayit.Oku(Path.Combine(kaldirmaK, "kurulu.xml"));
            // Timestamped so repeated installs never mix their backups; the folder is created only
            // when a file is actually backed up.
            YedekKlasoru = Path.Combine(klasor, "Yedek",
                "Kurulum_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            Log.Yaz($"Kurulum başladı: {M.Urun} {M.Surum}, tür {s.Tur}{(onarim ? " (onarım)" : "")}, " +
                    $"klasör {klasor}");
            Log.Yaz($"Windows {Environment.OSVersion.Version}, {(Environment.Is64BitOperatingSystem ? "64" : "32")} bit, " +
                    $"Sistem32 = {Sistem32}");

            // Bu kurulumun açtığı klasörler (hata olursa boş kalanlar silinir)
            var yeniKlasorler = new List<string>();
            // Creates the missing folders from the top down and records only those it made.
            // Example: for "C:\A\B" with only C:\ present, "C:\A\B" and then "C:\A" are pushed,
            // "C:\A" is created first, and the cleanup loop later removes them in reverse.
            void Ac(string yol)
            {
                var eksik = new Stack<string>();
                for (var k = yol; !string.IsNullOrEmpty(k) && !Directory.Exists(k); k = Path.GetDirectoryName(k))
                    eksik.Push(k);
                while (eksik.Count > 0)
                {
                    var k = eksik.Pop();
                    Directory.CreateDirectory(k);
                    yeniKlasorler.Add(k);
                }
            }

            try
            {
                Ac(klasor);

                // 1) Yedekleme
                Asama?.Invoke(0, "Önceki sürümün yedeği alınıyor", "");
                // Only files inside the install folder that exist and will not be skipped as
                // YoksaEkle are backed up, each keeping its relative path under YedekKlasoru.
                int yedekli = 0;
                foreach (var d in dosyalar)
                {
                    var h = Path.Combine(Coz(d.Hedef, klasor), d.HedefDosyaAdi);
                    if (!h.StartsWith(klasor + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(h)) continue;
                    if (d.Kural == KopyaKurali.YoksaEkle) continue; // zaten kendi içeriğiyle var
                    var y = Path.Combine(YedekKlasoru, h.Substring(klasor.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(y));
                    File.Copy(h, y, true);
                    yedekli++;
                }
                Asama?.Invoke(0, "Önceki sürümün yedeği alınıyor",
                              yedekli + " dosya");
                Log.Yaz(yedekli > 0
                        ? $"Yedek: {yedekli} dosya → {YedekKlasoru}"
                        : "Yedek: üzerine yazılacak dosya yok");
                // An empty YedekKlasoru tells the caller that no backup folder exists.
                if (yedekli == 0) YedekKlasoru = "";

                // 2) Kopyalama — dosya dosya, önce geçici adla yaz, sonra değiştir
                long toplam = Math.Max(1, dosyalar.Sum(d => Math.Max(d.Boyut, 1)));
                // Progress weights each file by size, at least 1 so zero-byte files still move the
                // bar, across 5..75. Example: sizes 0, 100 and 900 give toplam 1001, so the third
                // file starts at 5 + 70·101/1001 ≈ 12.1.
                long bitti = 0;
                int sira = 0;
                foreach (var d in dosyalar)
                {
                    sira++;
                    Asama?.Invoke(1, "Dosyalar kopyalanıyor", $"{sira} / {dosyalar.Count}");
                    var hedefKlasor = Coz(d.Hedef, klasor);
                    var hedef = Path.Combine(hedefKlasor, d.HedefDosyaAdi);
                    Ilerleme?.Invoke(5 + 70.0 * bitti / toplam, d.HedefDosyaAdi);

                    // Var olan ayar dosyalarına ve daha yeni sürümlere dokunulmuyor
                    var atla = KopyalanmaliMi(d, hedef, onarim);
                    // A non-null reason means the existing file is kept. Kept files still join the
                    // uninstall list below and still advance progress.
                    if (atla != null)
                    {
                        KorunanSayisi++;
                        Satir?.Invoke($"{d.HedefDosyaAdi}  korundu ({atla})");
                        Log.Yaz($@"Atlandı {hedef}: {atla}");
                    }
                    else
                    {
                        Ac(hedefKlasor);
                        // Yeni tells GeriAl to delete the file on rollback; otherwise it restores
                        // the file from the .pspeski side copy.
                        var islem = new Islem { Hedef = hedef, Yeni = !File.Exists(hedef) };
                        if (!islem.Yeni)
                        {
                            // If the side copy cannot be made, Yedek becomes null and rollback
                            // leaves that file untouched.
                            islem.Yedek = hedef + ".pspeski";
                            try { File.Copy(hedef, islem.Yedek, true); }
                            catch { islem.Yedek = null; }
                        }
                        // Added before DosyaYaz so that a failure during the write is still rolled
                        // back.
                        yapilan.Add(islem);
                        DosyaYaz(d, hedef);
                        // Counted after DosyaYaz returns, so a file whose replacement is deferred to
                        // the next restart is still counted as copied.
                        KopyalananSayisi++;
                        Satir?.Invoke($"{d.HedefDosyaAdi}  kopyalandı");
                        Log.Yaz($@"Kopyalandı {hedef}");
                    }

                    // Kaldırma listesi: hedefin kurulum klasörü içinde kalan kısmı
                    if (hedef.StartsWith(klasor + "\\", StringComparison.OrdinalIgnoreCase))
                        kayit.Dosyalar.Add(hedef.Substring(klasor.Length + 1));
                    // The same minimum weight of 1 as in toplam keeps bitti ending exactly at
                    // toplam.
                    bitti += Math.Max(d.Boyut, 1);
                }

                // 3) COM kaydı — regsvr32; sonucu denetlenir
                var kaydedilecek = dosyalar.Where(d => d.Kaydet).ToList();
                // Registration progress spans 75..95. Example: with 4 components, the second
                // reports 75 + 20·2/4 = 85.
                sira = 0;
                foreach (var d in kaydedilecek)
                {
                    sira++;
                    Asama?.Invoke(2, "Bileşenler kaydediliyor", $"{sira} / {kaydedilecek.Count}");
                    var dosya = Path.Combine(Coz(d.Hedef, klasor), d.HedefDosyaAdi);
                    Ilerleme?.Invoke(75 + 20.0 * sira / Math.Max(1, kaydedilecek.Count), d.HedefDosyaAdi);
                    // A missing target produces a warning, not an exception, so installation
                    // continues.
                    if (!File.Exists(dosya))
                    {
                        Uyar($"{d.HedefDosyaAdi} bulunamadı, kaydedilemedi (Windows yeniden başlatıldıktan sonra kopyalanacak olabilir).");
                        continue;
                    }
                    // A nonzero code, including -1 for a timeout, only adds a warning.
                    int kod = Regsvr32(dosya, false);
                    if (kod == 0)
                    {
                        KaydedilenSayisi++;
                        Satir?.Invoke($"regsvr32 {d.HedefDosyaAdi}  tamam");
                        Log.Yaz($@"Kaydedildi {dosya}");
                        // Only components inside the install folder are recorded for
                        // unregistration by Kaldir.
                        if (dosya.StartsWith(klasor + "\\", StringComparison.OrdinalIgnoreCase))
                            kayit.KaydedilenBilesenler.Add(dosya.Substring(klasor.Length + 1));
                    }
                    else
                    {
                        Uyar($"{d.HedefDosyaAdi} Windows'a kaydedilemedi (regsvr32 sonuç kodu {kod}).");
                    }
                }

                // 4) Kısayollar
                Asama?.Invoke(3, "Kısayollar ve Windows kaydı", "");
                Ilerleme?.Invoke(96, "Kısayollar");
                // Shortcuts are created fresh unless this is a Guncelleme with an earlier record.
                // In that case the old shortcuts are carried over, and if any is missing the whole
                // set is recreated once (break); duplicates are removed later by Distinct.
                if (s.Tur != KurulumTuru.Guncelleme || onceki == null)
                {
                    KisayollariOlustur(s, klasor, kayit);
                }
                else
                {
                    kayit.Kisayollar.AddRange(onceki.Kisayollar);
                    kayit.KisayolKlasorleri.AddRange(onceki.KisayolKlasorleri);
                    foreach (var ks in onceki.Kisayollar)
                        if (!File.Exists(ks)) { KisayollariOlustur(s, klasor, kayit); break; }
                }

                // 5) Kaldırma programı ve Windows'un yükleme alanındaki kayıt
                Ac(kaldirmaK);
                // The three uninstall-folder files get side copies before KaldirmaProgramiBirak
                // and kayit.Yaz overwrite them, so a later failure restores them too.
                foreach (var ad in new[] { KaldirmaProgrami, "kurulum.xml", "kurulu.xml" })
                {
                    var h = Path.Combine(kaldirmaK, ad);
                    var islem = new Islem { Hedef = h, Yeni = !File.Exists(h) };
                    if (!islem.Yeni)
                    {
                        islem.Yedek = h + ".pspeski";
                        File.Copy(h, islem.Yedek, true);
                    }
                    yapilan.Add(islem);
                }
                KaldirmaProgramiBirak(klasor);

                // Size includes skipped files, because they are part of the installed product.
                WindowsKaydi(klasor, dosyalar.Sum(d => d.Boyut));

                // Önceki kurulumun dosyaları da kaldırma listesinde kalır
                if (onceki != null)
                {
                    // Files recorded by earlier installs stay listed, so uninstall also removes
                    // files this package no longer ships.
                    foreach (var d in onceki.Dosyalar)
                        if (!kayit.Dosyalar.Contains(d, StringComparer.OrdinalIgnoreCase))
                            kayit.Dosyalar.Add(d);
                }

                // Case-insensitive de-duplication, since the lists may be merged from both the old
                // and the new record.
                kayit.Dosyalar = kayit.Dosyalar.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                kayit.Kisayollar = kayit.Kisayollar.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                kayit.KisayolKlasorleri = kayit.KisayolKlasorleri.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The record is written last, only after every earlier step has succeeded.
                kayit.Yaz(Path.Combine(kaldirmaK, "kurulu.xml"));

                // Kurulum başarılı: geri alma yedekleri silinir
                foreach (var i in yapilan)
                {
                    // Side copies are discarded once the record is written; failures are ignored.
                    // YedekKlasoru itself is kept.
                    if (i.Yedek != null) try { File.Delete(i.Yedek); } catch { }
                }

                Ilerleme?.Invoke(100, "");
                Log.Yaz($"Kurulum bitti: {KopyalananSayisi} dosya kopyalandı, {KorunanSayisi} korundu, " +
                        $"{KaydedilenSayisi} bileşen kaydedildi, {Uyarilar.Count} uyarı" +
                        (YenidenBaslatmaGerekli ? ", Windows yeniden başlatılmalı" : ""));
            }
            catch (Exception ex)
            {
                // Cleanup order: restore files, drop this run's backup folder, drop the Yedek root
                // if empty, then remove this run's empty folders child-first.
                Log.Yaz("HATA: " + ex.ToString());
                GeriAl(yapilan);
                // The backup folder is removed because the originals have already been restored
                // from the .pspeski copies.
                try { if (!string.IsNullOrEmpty(YedekKlasoru) && Directory.Exists(YedekKlasoru)) Directory.Delete(YedekKlasoru, true); } catch { }
                var yedekKok = Path.Combine(klasor, "Yedek");
                try
                {
                    if (Directory.Exists(yedekKok) && !Directory.EnumerateFileSystemEntries(yedekKok).Any())
                        Directory.Delete(yedekKok);
                }
                catch { }
                // Bu kurulumun açtığı, boş kalan klasörler
                for (int i = yeniKlasorler.Count - 1; i >= 0; i--)
                    try { if (Directory.Exists(yeniKlasorler[i]) && !Directory.EnumerateFileSystemEntries(yeniKlasorler[i]).Any()) Directory.Delete(yeniKlasorler[i]); }
                    catch { }
                YedekKlasoru = "";
                // Rethrown so the caller sees the original exception after cleanup.
                throw;
            }
        }

        /// <summary>
        /// Bu dosya için kurulum yapılmalı mı? null = evet, yazı = neden atlandı.
        /// </summary>
        private string KopyalanmaliMi(KurulumDosyasi d, string hedef, bool onarim)
        {
            // A missing target is always copied.
            if (!File.Exists(hedef)) return null;
            // YoksaEkle never overwrites an existing file; the reason text depends on whether the
            // file is a configuration file.
            if (d.Kural == KopyaKurali.YoksaEkle)
                return d.Tur != DosyaTuru.Ayar ? "Windows'ta zaten var" : "ayar dosyası zaten var";

            // Windows’taki sürüm paketten yeniyse dokunulmaz; aynı sürüm yalnız onarımda yazılır
            if (d.Kural == KopyaKurali.Yeniyse || d.Tur == DosyaTuru.Bilesen)
            {
                var mevcut = SurumOku(hedef);
                if (mevcut != null && Version.TryParse(d.Surum, out var pkt))
                {
                    if (mevcut > pkt) return $"Windows'taki {mevcut} daha yeni";
                    if (mevcut == pkt && !onarim) return "aynı sürüm";
                }
            }
            // Reached when the rule needs no version check, or when either version is unknown: the
            // file is copied.
            return null;
        }

        private void DosyaYaz(KurulumDosyasi d, string hedef)
        {
            // The manifest path becomes a zip entry name, e.g. "Bin\a.dll" becomes
            // "dosyalar/Bin/a.dll". A missing entry throws, which makes Kur roll back.
            var girdi = paket.GetEntry("dosyalar/" + d.Ad.Replace('\\', '/'))
                        ?? throw new InvalidOperationException(
                            "Kurulum paketinde " + d.Ad + " yok; kurulum dosyası bozuk olabilir.");
            // The temporary file sits beside the target, so both are on the same volume for Move
            // and MoveFileEx.
            var gecici = hedef + ".pspyeni";
            using (var giris = girdi.Open()) using (var cikis = File.Create(gecici))
                giris.CopyTo(cikis);
            // The target gets the packaged timestamp rather than the extraction time.
            File.SetLastWriteTime(gecici, girdi.LastWriteTime.DateTime);

            // Önce aynı dizinde geçici dosya, sonra değiştirme (yarım dosya kalmaz)
            try
            {
                // Attributes are cleared first so read-only targets can be overwritten.
                if (File.Exists(hedef))
                {
                    File.SetAttributes(hedef, FileAttributes.Normal);
                    File.Copy(gecici, hedef, true);
                    File.Delete(gecici);
                }
                else File.Move(gecici, hedef);
            }
            catch (IOException) when (File.Exists(hedef))
            {
                // Dosya kullanımda; sonraki önyüklemede değiştir (MOVEFILE_DELAY_UNTIL_REBOOT)
                if (MoveFileEx(gecici, hedef, MOVEFILE_REPLACE_EXISTING | MOVEFILE_DELAY_UNTIL_REBOOT))
                {
                    // The .pspyeni file is left in place; Windows moves it over the target at
                    // restart.
                    YenidenBaslatmaGerekli = true;
                    Uyar($"{Path.GetFileName(hedef)} kullanımda; Windows yeniden başlatılınca yenilenecek.");
                    return;
                }
                // Non-IO errors, or IO errors when the target does not exist, propagate unchanged
                // through the filter.
                throw new IOException($"{hedef} kullanımda ve değiştirilemedi.");
            }
        }

        /// <summary>
        /// Works in reverse order of work and handles each file independently, so one failure is
        /// logged and the rest still proceed.
        /// </summary>
        private void GeriAl(List<Islem> yapilan)
        {
            Log.Yaz($"Geri alınıyor: {yapilan.Count} dosya");
            for (int i = yapilan.Count - 1; i >= 0; i--)
            {
                var x = yapilan[i];
                try
                {
                    if (x.Yeni) { if (File.Exists(x.Hedef)) File.Delete(x.Hedef); }
                    else if (x.Yedek != null && File.Exists(x.Yedek))
                    { File.Copy(x.Yedek, x.Hedef, true); File.Delete(x.Yedek); }
                }
                catch (Exception ex) { Log.Yaz("Geri alınamadı " + x.Hedef + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Every warning goes to three places: the list, the log and the Satir event.
        /// </summary>
        private void Uyar(string s)
        {
            Uyarilar.Add(s);
            Log.Yaz("UYARI " + s);
            Satir?.Invoke("UYARI " + s);
        }

        /// <summary>regsvr32 sessiz çalıştırılır; 60 saniyede bitmezse -1.</summary>
        public static int Regsvr32(string dosya, bool kaldir)
        {
            // The argument string is "/s" plus an optional "/u" and the quoted path, e.g. /u /s
            // "C:\App\a.dll". Sistem32 selects the 32-bit regsvr32 on 64-bit Windows.
            var bilgi = new ProcessStartInfo(Path.Combine(Sistem32, "regsvr32.exe"),
                                             (kaldir ? "/u " : "") + "/s \"" + dosya + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(dosya)
            };
            using (var p = Process.Start(bilgi))
            {
                // Waits 60000 ms. On timeout the process is killed and -1 is returned, keeping
                // timeouts apart from real exit codes.
                if (!p.WaitForExit(60000))
                {
                    try { p.Kill(); } catch { }
                    return -1;
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// HerkesIcin chooses the all-users or current-user folders, and the Start menu entries go
        /// into a subfolder named after M.Urun.
        /// </summary>
        private void KisayollariOlustur(KurulumSecenekleri s, string klasor, KuruluKayit kayit)
        {
            var masaustu = Environment.GetFolderPath(s.HerkesIcin
                ? Environment.SpecialFolder.CommonDesktopDirectory
                : Environment.SpecialFolder.DesktopDirectory);
            var menu = Path.Combine(Environment.GetFolderPath(s.HerkesIcin
                ? Environment.SpecialFolder.CommonPrograms
                : Environment.SpecialFolder.Programs), M.Urun);
            var baslangic = Environment.GetFolderPath(s.HerkesIcin
                ? Environment.SpecialFolder.CommonStartup
                : Environment.SpecialFolder.Startup);

            foreach (var k in M.Kisayollar)
            {
                // Istemci installs skip shortcuts not flagged Istemcide, matching the file filter.
                if (s.Tur == KurulumTuru.Istemci && !k.Istemcide) continue;
                string yer;
                switch (k.Yer)
                {
                    case KisayolYeri.Masaustu:
                        if (!s.Masaustu) continue;
                        yer = masaustu;
                        break;
                    case KisayolYeri.Baslangic:
                        if (!s.Baslangic) continue;
                        yer = baslangic;
                        break;
                    // Any Yer other than Masaustu or Baslangic goes to the Start menu folder.
                    default:
                        if (!s.BaslatMenusu) continue;
                        yer = menu;
                        break;
                }
                var hedef = Coz(k.Hedef, klasor);
                // A missing target is only logged, not warned, and produces no shortcut.
                if (!File.Exists(hedef))
                {
                    Log.Yaz("Kısayol atlandı (" + k.Ad + "): " + hedef + " yok");
                    continue;
                }
                Directory.CreateDirectory(yer);
                // Only the Start menu subfolder is recorded, so Kaldir can remove it once it is
                // empty.
                if (k.Yer == KisayolYeri.BaslatMenusu && !kayit.KisayolKlasorleri.Contains(yer))
                    kayit.KisayolKlasorleri.Add(yer);
                var lnk = Path.Combine(yer, k.Ad + ".lnk");
                try
                {
                    // The working folder is the target's own folder, and the icon path also goes
                    // through Coz.
                    KisayolYaz(lnk, hedef, Path.GetDirectoryName(hedef), Coz(k.Simge, klasor), k.Aciklama);
                    kayit.Kisayollar.Add(lnk);
                    Satir?.Invoke("Kısayol: " + k.Ad);
                    Log.Yaz("Kısayol " + lnk + " → " + hedef);
                }
                catch (Exception ex)
                {
                    // A failed shortcut becomes a warning, and the loop moves on to the next one.
                    Uyar(k.Ad + " kısayolu oluşturulamadı: " + ex.Message);
                }
            }
        }

        private static void KisayolYaz(string lnk, string hedef, string calismaKlasoru, string simge, string aciklama)
        {
            // Late-bound WScript.Shell COM object. The icon index ",0" is set only when the icon
            // file exists, and both COM objects are released explicitly.
            dynamic kabuk = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try
            {
                dynamic kisayol = kabuk.CreateShortcut(lnk);
                kisayol.TargetPath = hedef;
                kisayol.WorkingDirectory = calismaKlasoru;
                if (!string.IsNullOrEmpty(simge) && File.Exists(simge))
                    kisayol.IconLocation = simge + ",0";
                if (!string.IsNullOrEmpty(aciklama))
                    kisayol.Description = aciklama;
                kisayol.Save();
                Marshal.FinalReleaseComObject(kisayol);
            }
            finally
            {
                Marshal.FinalReleaseComObject(kabuk);
            }
        }

        /// <summary>Kaldırma programını ve manifesti kaldırma klasörüne bırakır.</summary>
        private void KaldirmaProgramiBirak(string klasor)
        {
            var kaldirmaK = Path.Combine(klasor, KaldirmaKlasoru);
            Directory.CreateDirectory(kaldirmaK);
            // The running executable is copied as the uninstaller unless it is already that file,
            // e.g. a repair started from the uninstall folder.
            var calisan = Process.GetCurrentProcess().MainModule.FileName;
            var hedef = Path.Combine(kaldirmaK, KaldirmaProgrami);
            if (!string.Equals(Path.GetFullPath(calisan), Path.GetFullPath(hedef), StringComparison.OrdinalIgnoreCase))
                Paket.YalnizMotoruYaz(calisan, hedef);
            using (var fs = File.Create(Path.Combine(kaldirmaK, "kurulum.xml")))
                M.Yaz(fs);
        }

        private void WindowsKaydi(string klasor, long boyut)
        {
            // CreateSubKey opens or creates the key, so reinstalling overwrites the values.
            using (var anahtar = Registry.LocalMachine.CreateSubKey(KayitAnahtari + M.Kimlik))
            {
                var kaldirma = Path.Combine(klasor, KaldirmaKlasoru, KaldirmaProgrami);
                anahtar.SetValue("DisplayName", M.Urun);
                anahtar.SetValue("DisplayVersion", M.Surum);
                anahtar.SetValue("Publisher", M.Firma);
                anahtar.SetValue("InstallLocation", klasor);
                anahtar.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // Windows runs this command, with the /kaldir switch, to uninstall.
                anahtar.SetValue("UninstallString", "\"" + kaldirma + "\" /kaldir");
                var program = Coz(M.BaslatilacakProgram, klasor);
                // Falls back to the uninstaller's icon when the launch program was not installed.
                anahtar.SetValue("DisplayIcon", File.Exists(program) ? program : kaldirma);
                anahtar.SetValue("URLInfoAbout", M.Web ?? "");
                if (!string.IsNullOrEmpty(M.Destek))
                    anahtar.SetValue("HelpTelephone", M.Destek);
                // Stored in kilobytes: 5242880 bytes becomes 5120.
                anahtar.SetValue("EstimatedSize", (int)(boyut / 1024), RegistryValueKind.DWord);
                anahtar.SetValue("NoRepair", 0, RegistryValueKind.DWord);
            }
        }

        // ---- Kaldırma ----
        public void Kaldir(string klasor)
        {
            // Same trimming as Kur, so the relative paths in the record join correctly.
            klasor = klasor.TrimEnd('\\');
            Log.Yaz("Kaldırma başladı: " + M.Urun + ", klasör " + klasor);
            // With no record, only empty folders and the registry key are removed.
            var kayit = KuruluKayit.Oku(Path.Combine(klasor, KaldirmaKlasoru, "kurulu.xml")) ?? new KuruluKayit();
            // Ayar dosyaları silinmez
            var ayarlar = new HashSet<string>(
                M.Dosyalar.Where(d => d.Tur == DosyaTuru.Ayar).Select(d => d.HedefDosyaAdi),
                StringComparer.OrdinalIgnoreCase);

            Asama?.Invoke(0, "Kısayollar siliniyor", "");
            // Each deletion is tried separately, so one failure does not stop the others.
            foreach (var ks in kayit.Kisayollar)
            {
                try
                {
                    if (File.Exists(ks)) File.Delete(ks);
                    Log.Yaz("Silindi " + ks);
                }
                catch (Exception ex) { Log.Yaz("Silinemedi " + ks + ": " + ex.Message); }
            }
            foreach (var kk in kayit.KisayolKlasorleri)
            {
                try
                {
                    // The Start menu subfolder is deleted only once it is empty.
                    if (Directory.Exists(kk) && !Directory.EnumerateFileSystemEntries(kk).Any())
                        Directory.Delete(kk);
                }
                catch { }
            }
            Ilerleme?.Invoke(10, "");

            Asama?.Invoke(1, "Bileşen kayıtları siliniyor", "");
            int sira = 0;
            // Progress spans 10..30; the regsvr32 result is not checked here.
            foreach (var b in kayit.KaydedilenBilesenler)
            {
                var dosya = Path.Combine(klasor, b);
                Ilerleme?.Invoke(10 + 20.0 * ++sira / Math.Max(1, kayit.KaydedilenBilesenler.Count), b);
                if (File.Exists(dosya))
                {
                    Regsvr32(dosya, true);
                    Satir?.Invoke("regsvr32 /u " + b);
                    Log.Yaz("Kaydı silindi " + dosya);
                }
            }

            Asama?.Invoke(2, "Program dosyaları siliniyor", "");
            sira = 0;
            // Progress spans 30..90 across the recorded files.
            foreach (var rel in kayit.Dosyalar)
            {
                Ilerleme?.Invoke(30 + 60.0 * ++sira / Math.Max(1, kayit.Dosyalar.Count), rel);
                if (ayarlar.Contains(Path.GetFileName(rel)))
                {
                    Log.Yaz("Ayar dosyası korundu " + rel);
                    continue;
                }
                var yol = Path.Combine(klasor, rel);
                try
                {
                    if (File.Exists(yol))
                    {
                        File.SetAttributes(yol, FileAttributes.Normal);
                        File.Delete(yol);
                        Satir?.Invoke("Silindi " + rel);
                        Log.Yaz("Silindi " + yol);
                    }
                }
                catch (Exception ex)
                {
                    // Kullanımda: sonraki önyüklemede silinir
                    MoveFileEx(yol, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                    // Deletion is scheduled with a null target and the delay flag; a restart is
                    // then requested.
                    YenidenBaslatmaGerekli = true;
                    Log.Yaz("Silinemedi (yeniden başlatınca silinecek) " + yol + ": " + ex.Message);
                }
            }

            // Boş kalan alt klasörler (kaldırma klasörü hariç), en derinden başlayarak
            try
            {
                // Longest paths first, so children are removed before their parents are checked.
                // The uninstall folder is kept, and any exception silently ends the whole cleanup.
                foreach (var dal in Directory.GetDirectories(klasor, "*", SearchOption.AllDirectories)
                                             .OrderByDescending(x => x.Length))
                {
                    if (!string.Equals(dal, Path.Combine(klasor, KaldirmaKlasoru), StringComparison.OrdinalIgnoreCase) &&
                        !Directory.EnumerateFileSystemEntries(dal).Any())
                        Directory.Delete(dal);
                }
            }
            catch { }

            Asama?.Invoke(3, "Windows kaydı siliniyor", "");
            // false means a missing key raises no exception.
            try { Registry.LocalMachine.DeleteSubKeyTree(KayitAnahtari + M.Kimlik, false); }
            catch (Exception ex) { Log.Yaz("Kayıt silinemedi: " + ex.Message); }
            Ilerleme?.Invoke(100, "");
            Log.Yaz("Kaldırma bitti");
        }

        /// <summary>
        /// One touched file: its target, the side-copy path or null, and whether it was absent
        /// before installation.
        /// </summary>
        private class Islem
        {
            public string Hedef;
            public string Yedek;
            public bool Yeni;
        }
    }
}
