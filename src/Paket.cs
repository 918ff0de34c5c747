using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BravoTec
{
    /// <summary>
    /// Kurulum dosyası = motor (bu EXE) + sonuna eklenmiş ZIP (kurulum.xml ve dosyalar/…).
    /// ZIP'teki yerler dosyanın başından sayılır (kendi açılan arşiv düzeni, "zip -A").
    /// </summary>
    public static class Paket
    {
        /// <summary>
        /// Motordan sonra bir şey yoksa null (kurulu kaldırma kopyası); varsa bütün dosya
        /// üzerinde ZipArchive. Eksik ya da bozuk paket InvalidDataException atar.
        /// </summary>
        public static ZipArchive Ac(string exe)
        {
            var f = File.OpenRead(exe);
            try
            {
                if (MotorBoyutu(f) >= f.Length) { f.Dispose(); return null; }
                f.Position = 0;
                return new ZipArchive(f, ZipArchiveMode.Read);
            }
            catch { f.Dispose(); throw; }
        }

        /// <summary>Hedefe yalnız motorun baytlarını yazar, paketi yazmaz.</summary>
        public static void YalnizMotoruYaz(string calisan, string hedef)
        {
            using (var g = File.OpenRead(calisan))
            using (var c = File.Create(hedef))
            {
                long kalan = MotorBoyutu(g);
                g.Position = 0;
                var tampon = new byte[81920];
                int n;
                while (kalan > 0 && (n = g.Read(tampon, 0, (int)Math.Min(tampon.Length, kalan))) > 0)
                {
                    c.Write(tampon, 0, n);
                    kalan -= n;
                }
            }
        }

        /// <summary>
        /// Motorun bittiği yer: PE bölüm tablosundaki bölümlerin ham verisinin en uzak sonu.
        /// PE olmayan dosya (Mono'da çalışan modül mono'nun kendisidir) baştan sona motordur.
        /// </summary>
        private static long MotorBoyutu(Stream f)
        {
            var r = new BinaryReader(f, Encoding.ASCII, true);
            f.Position = 0;
            if (f.Length < 64 || r.ReadUInt16() != 0x5A4D) return f.Length; // "MZ"
            f.Position = 0x3C;
            long pe = r.ReadUInt32();
            // PE imzası (4) + makine (2), sonra bölüm sayısı; isteğe bağlı başlığın boyu pe + 20'de
            f.Position = pe + 6;
            int bolumSayisi = r.ReadUInt16();
            f.Position = pe + 20;
            long tablo = pe + 24 + r.ReadUInt16();
            long son = 0;
            for (int i = 0; i < bolumSayisi; i++)
            {
                // Her bölüm başlığı 40 bayt: ham verinin boyu +16'da, yeri +20'de
                f.Position = tablo + i * 40 + 16;
                long boy = r.ReadUInt32();
                son = Math.Max(son, r.ReadUInt32() + boy);
            }
            return son;
        }
    }
}
