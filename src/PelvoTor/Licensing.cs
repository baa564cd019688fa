/*
 * Checks, stores and issues signed license keys. A key is a fixed prefix followed by URL-safe
 * Base64 of a small binary payload plus a 64-byte ECDSA signature over it. Parse verifies the
 * signature against the embedded public key before reading any field, and Create builds the same
 * layout with a private key. Load, Save, CopyToExeDirIfMissing and Remove use a key file next to
 * the executable and in a per-user AppData folder, and Load falls back to scanning removable
 * drives. All of them read the static settings that UseWifiStabil or UseSanatatePC set; until one
 * is called, the defaults equal UseSanatatePC's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace PelvoTor
{
    public static class Licensing
    {
        // Cheia publică pentru verificarea semnăturii. Cheia privată nu se pune aici.
        const string PublicKeyB64 =
            "RUNTMSAAAACILgm57+3G2OkOy2+T5+r80fZJRNT3YxEMsPQrvswynIgE8VE8p0XfFDvGdnvTnDx7v5rYon4nmsCb1K3XP82b";

        /// <summary>
        /// Day zero for the issued and expiry day counts in the payload.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(2024, 1, 1);
        /// <summary>
        /// Set by Load to the removable-drive path a key was copied from; otherwise left unchanged.
        /// </summary>
        public static string ImportedFrom;

        /// <summary>
        /// Switches every file, folder, prefix and version setting together. A key made under one
        /// program's settings then fails the prefix or version check in the other.
        /// </summary>
        public static void UseWifiStabil()
        {
            FileName = "licenta.wfs"; Prefix = "WFS1."; AppFolder = "WiFiStabil"; VendorFolder = "Dorsavel"; KeyVersion = 2;
        }

        public static void UseSanatatePC()
        {
            FileName = "licenta.spc"; Prefix = "SPC1."; AppFolder = "SanatatePC"; VendorFolder = "GalmeVan"; KeyVersion = 1;
        }

        public static string FileName = "licenta.spc";
        public static string Prefix = "SPC1.";
        public static string AppFolder = "SanatatePC";
        public static string VendorFolder = "GalmeVan";
        /// <summary>
        /// Written as the first payload byte by Create. Parse rejects a correctly signed key whose
        /// first byte differs.
        /// </summary>
        public static byte KeyVersion = 1;

        public static string ExeDir
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }
        public static string AppDataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VendorFolder, AppFolder); }
        }

        /// <summary>
        /// Adevărat dacă programul rulează din Program Files sau din WindowsApps.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                // The exe folder counts as installed when its path contains a WindowsApps segment
                // or starts with either Program Files folder. An empty Program Files path is
                // skipped, since StartsWith("") would match every path.
                string e = ExeDir ?? "";
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string pf32 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                return e.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0
                    || (pf.Length > 0 && e.StartsWith(pf, StringComparison.OrdinalIgnoreCase))
                    || (pf32.Length > 0 && e.StartsWith(pf32, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static bool CanWriteExeDir
        {
            get
            {
                // Installed folders are reported unwritable without trying. Otherwise writability
                // is tested by creating and deleting a probe file, and any error means false.
                if (IsInstalled) return false;
                try { string t = Path.Combine(ExeDir, ".licenta_test"); File.WriteAllText(t, "x"); File.Delete(t); return true; }
                catch { return false; }
            }
        }

        public static bool ExeOnRemovable
        {
            get
            {
                try
                {
                    var root = Path.GetPathRoot(ExeDir);
                    // True only when the exe's drive root is a removable drive; any error gives
                    // false.
                    return new System.IO.DriveInfo(root).DriveType == System.IO.DriveType.Removable;
                }
                catch { return false; }
            }
        }

        static byte[] B64Url(string s)
        {
            // Undoes the URL-safe Base64 that Create emits: '-' and '_' go back to '+' and '/',
            // and padding is restored from the length. A 10-character string, for example, gets
            // "==" to reach 12. A length of 1 modulo 4 makes FromBase64String throw, which Parse
            // reports as an invalid key.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return System.Convert.FromBase64String(s);
        }

        public static License Parse(string text)
        {
            var l = new License();
            try
            {
                text = (text ?? "").Trim();
                // elimină orice spațiu/newline inserat din greșeală la copiere
                var sb = new StringBuilder();
                foreach (char c in text) if (!char.IsWhiteSpace(c)) sb.Append(c);
                text = sb.ToString();
                // The cleaned text becomes Raw, which Save and CopyToExeDirIfMissing later write
                // to disk.
                l.Raw = text;
                if (!text.StartsWith(Prefix)) { l.Error = "Cheia nu are formatul corect."; return l; }
                byte[] all = B64Url(text.Substring(Prefix.Length));
                // 72 bytes is the smallest possible key: a 64-byte signature after an 8-byte
                // payload of version, tier, two day counts and two zero length bytes.
                if (all.Length < 72) { l.Error = "Cheia e incompletă."; return l; }

                // The signature is the last 64 bytes, and everything before it is the signed
                // payload.
                int payloadLen = all.Length - 64;
                var payload = new byte[payloadLen];
                var sig = new byte[64];
                Buffer.BlockCopy(all, 0, payload, 0, payloadLen);
                Buffer.BlockCopy(all, payloadLen, sig, 0, 64);

                // The signature is checked before any payload field is read, so a key that fails
                // it returns with no field values and Valid false. A failing import or malformed
                // signature throws and lands in the catch below.
                using (var key = CngKey.Import(Convert.FromBase64String(PublicKeyB64), CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    if (!ecdsa.VerifyData(payload, sig)) { l.Error = "Cheia nu este validă (semnătură greșită)."; return l; }
                }

                // The version byte is checked only after the signature, so a genuine key for
                // another program is reported as such rather than as a bad signature.
                if (payload[0] != KeyVersion) { l.Error = "Cheia este pentru alt program."; return l; }
                l.Tier = payload[1];
                // The day counts are 16-bit offsets from Epoch, read the same way Create writes
                // them. A value of 65535 marks a lifetime key, whose Expires becomes
                // DateTime.MaxValue. For example, expiresDays 30 gives Epoch plus 30 days.
                ushort issuedDays = BitConverter.ToUInt16(payload, 2);
                ushort expiresDays = BitConverter.ToUInt16(payload, 4);
                l.Issued = Epoch.AddDays(issuedDays);
                l.Lifetime = (expiresDays == 65535);
                l.Expires = l.Lifetime ? DateTime.MaxValue : Epoch.AddDays(expiresDays);

                // Name and email are each a length byte followed by that many UTF-8 bytes. A
                // length that runs past the payload end throws, and the key is reported invalid.
                int p = 6;
                int nl = payload[p++]; l.Name = Encoding.UTF8.GetString(payload, p, nl); p += nl;
                int el = payload[p++]; l.Email = Encoding.UTF8.GetString(payload, p, el);

                l.Valid = true;
                // An expired key stays Valid but gets Expired and an error text, so IsPro is false
                // while its fields remain readable. The comparison uses today's date, so a key
                // still counts on its expiry day.
                l.Expired = !l.Lifetime && DateTime.Today > l.Expires;
                if (l.Expired) l.Error = "Licența a expirat pe " + l.Expires.ToString("dd.MM.yyyy") + ".";
            }
            catch { l.Valid = false; l.Error = "Cheia nu este validă."; }
            return l;
        }

        /// <summary>
        /// Încarcă licența de lângă exe sau din AppData. Altfel o caută pe unitățile amovibile
        /// și o copiază în AppData, ca să nu mai fie nevoie de USB la următoarea pornire.
        /// </summary>
        public static License Load()
        {
            try
            {
                string exeLic = Path.Combine(ExeDir, FileName);
                // A visible key file beside a non-installed exe is marked read-only, hidden and
                // system, and failures here are ignored.
                if (File.Exists(exeLic) && (File.GetAttributes(exeLic) & FileAttributes.Hidden) == 0 && !IsInstalled)
                    File.SetAttributes(exeLic, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
            }
            catch { }
            // The exe folder is tried before AppData, and the first key that is Pro is returned at
            // once.
            string[] candidates = { Path.Combine(ExeDir, FileName), Path.Combine(AppDataDir, FileName) };
            License best = null;
            foreach (var f in candidates)
            {
                try
                {
                    if (!File.Exists(f)) continue;
                    var l = Parse(File.ReadAllText(f));
                    l.SourcePath = f;
                    if (l.IsPro) return l;
                    // Otherwise the first file found is kept, unless a later one is Valid and the
                    // kept one isn't. A genuine but expired key therefore wins over a corrupt one.
                    if (best == null || (l.Valid && !best.Valid)) best = l;
                }
                catch { }
            }
            // Removable drives are searched only when neither location held a Pro key.
            var onRemovable = FindOnRemovable();
            if (onRemovable != null)
            {
                try
                {
                    // The found key is copied into AppData as a hidden file. Its SourcePath then
                    // points at the copy, while ImportedFrom keeps the drive path. If copying
                    // fails, the key is still returned with its drive path.
                    Directory.CreateDirectory(AppDataDir);
                    string hpath = Path.Combine(AppDataDir, FileName);
                    WriteHidden(hpath, onRemovable.Raw);
                    ImportedFrom = onRemovable.SourcePath;
                    onRemovable.SourcePath = hpath;
                }
                catch { }
                return onRemovable;
            }
            // Null when no key file exists in either location.
            return best;
        }

        /// <summary>
        /// Caută o licență validă pe discurile amovibile, până la două niveluri de foldere.
        /// </summary>
        public static License FindOnRemovable()
        {
            try
            {
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    try
                    {
                        // Only ready removable drives are scanned, and the first parsed key that
                        // is Pro is returned. A read or parse error skips the rest of that drive.
                        if (d.DriveType != System.IO.DriveType.Removable || !d.IsReady) continue;
                        var files = new List<string>();
                        CollectFiles(d.RootDirectory.FullName, 0, files);
                        foreach (var f in files)
                        {
                            var l = Parse(System.IO.File.ReadAllText(f));
                            l.SourcePath = f;
                            if (l.IsPro) return l;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Adds dir's key file if present and recurses into subfolders down to depth 2, so a drive
        /// root, its folders and their folders are checked. Recursion stops once more than 20 paths
        /// are collected. Folders starting with "$" and "System Volume Information" are skipped,
        /// and an error in one folder only skips that folder's subtree.
        /// </summary>
        static void CollectFiles(string dir, int depth, List<string> files)
        {
            try
            {
                string exact = System.IO.Path.Combine(dir, FileName);
                if (System.IO.File.Exists(exact)) files.Add(exact);
                if (depth >= 2 || files.Count > 20) return;
                foreach (var sub in System.IO.Directory.GetDirectories(dir))
                {
                    string n = System.IO.Path.GetFileName(sub);
                    if (n.StartsWith("$") || n.Equals("System Volume Information", System.StringComparison.OrdinalIgnoreCase)) continue;
                    CollectFiles(sub, depth + 1, files);
                }
            }
            catch { }
        }

        /// <summary>Scrie cheia într-un fișier ascuns, doar-citire.</summary>
        static void WriteHidden(string f, string text)
        {
            // Attributes are reset first because a previous write left the file read-only, which
            // would make overwriting it throw.
            if (File.Exists(f)) File.SetAttributes(f, FileAttributes.Normal);
            // Written as UTF-8 without a byte-order mark. The trailing newline does no harm
            // because Parse strips whitespace.
            File.WriteAllText(f, text + Environment.NewLine, new UTF8Encoding(false));
            try { File.SetAttributes(f, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System); } catch { }
        }

        public static string Save(License l, bool nextToExe)
        {
            // Always writes to AppData, and also beside the exe when asked, returning the last
            // path written. Unlike Load, this method lets errors reach the caller.
            Directory.CreateDirectory(AppDataDir);
            string hpath = Path.Combine(AppDataDir, FileName);
            WriteHidden(hpath, l.Raw);
            l.SourcePath = hpath;
            if (nextToExe)
            {
                string p = Path.Combine(ExeDir, FileName);
                WriteHidden(p, l.Raw);
                l.SourcePath = p;
            }
            return l.SourcePath;
        }

        /// <summary>
        /// Copiază licența lângă exe, dacă lipsește acolo și folderul se poate scrie.
        /// </summary>
        public static bool CopyToExeDirIfMissing(License l)
        {
            try
            {
                // Only a Pro key is copied, never over an existing file, and only when
                // CanWriteExeDir holds. Any error returns false.
                if (l == null || !l.IsPro) return false;
                string p = Path.Combine(ExeDir, FileName);
                if (File.Exists(p) || !CanWriteExeDir) return false;
                WriteHidden(p, l.Raw);
                return true;
            }
            catch { return false; }
        }

        public static void Remove()
        {
            // Attributes are cleared before each delete so read-only copies can be removed.
            // Missing or locked files are ignored.
            foreach (var f in new[] { Path.Combine(ExeDir, FileName), Path.Combine(AppDataDir, FileName) })
            {
                try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } }
                catch { }
            }
        }

        /// <summary>Generează o cheie semnată cu cheia privată dată.</summary>
        public static string Create(string privateKeyB64, string name, string email,
            DateTime issued, DateTime? expires, int tier)
        {
            byte[] nm = Encoding.UTF8.GetBytes(name ?? "");
            byte[] em = Encoding.UTF8.GetBytes(email ?? "");
            // The 120-byte limit keeps each length within its single length byte.
            if (nm.Length > 120 || em.Length > 120) throw new ArgumentException("Numele sau emailul e prea lung.");
            byte[] payload;
            using (var ms = new System.IO.MemoryStream())
            {
                ms.WriteByte(KeyVersion);
                ms.WriteByte((byte)tier);
                // Days are counted from Epoch using the date part only. A null expiry writes
                // 65535, which Parse reads as lifetime. The tier is truncated to a byte.
                ms.Write(BitConverter.GetBytes((ushort)(issued.Date - Epoch).TotalDays), 0, 2);
                ushort ed = expires.HasValue ? (ushort)(expires.Value.Date - Epoch).TotalDays : (ushort)65535;
                ms.Write(BitConverter.GetBytes(ed), 0, 2);
                ms.WriteByte((byte)nm.Length); ms.Write(nm, 0, nm.Length);
                ms.WriteByte((byte)em.Length); ms.Write(em, 0, em.Length);
                payload = ms.ToArray();
            }
            byte[] sig;
            using (var key = CngKey.Import(Convert.FromBase64String(privateKeyB64.Trim()), CngKeyBlobFormat.EccPrivateBlob))
            using (var ecdsa = new ECDsaCng(key))
            {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                // Parse takes the last 64 bytes as the signature, so the private key must produce
                // a 64-byte signature for its keys to verify.
                sig = ecdsa.SignData(payload);
            }
            var all = new byte[payload.Length + sig.Length];
            Buffer.BlockCopy(payload, 0, all, 0, payload.Length);
            Buffer.BlockCopy(sig, 0, all, payload.Length, sig.Length);
            // Padding is dropped and '+' and '/' become '-' and '_', the form that B64Url
            // reverses.
            return Prefix + Convert.ToBase64String(all).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
