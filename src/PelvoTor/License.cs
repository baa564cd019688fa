/*
 * Holds the fields Parse decodes from a license key, plus its validity, error text and source
 * path, and derives the Pro status and remaining days from them.
 */
using System;
using System.Security.Cryptography;

namespace PelvoTor
{
    public class License
    {
        public string Name = "";
        public string Email = "";
        public DateTime Issued;
        public DateTime Expires;
        public bool Lifetime;
        public int Tier;
        public bool Valid;
        public bool Expired;
        public string Error = "";
        /// <summary>Textul cheii (pentru a-l copia și a-l salva).</summary>
        public string Raw = "";
        public string SourcePath = "";

        public bool IsPro { get { return Valid && !Expired && Tier >= 1; } }
        public string ExpiresText { get { return Lifetime ? "fără expirare" : Expires.ToString("dd.MM.yyyy"); } }
        public int DaysLeft
        {
            // Gives whole days until Expires, rounded down: a key expiring tomorrow gives 1, today
            // gives 0 and yesterday gives -1. Lifetime keys give int.MaxValue.
            get { return Lifetime ? int.MaxValue : (int)Math.Floor((Expires - DateTime.Today).TotalDays); }
        }
    }
}
