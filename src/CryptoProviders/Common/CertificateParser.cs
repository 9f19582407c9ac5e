using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GARDELIX.CryptoProviders.Common
{
    /// <summary>
    /// Reads the subject attributes of a certificate by their OIDs, Russian qualified certificate
    /// fields included.
    /// </summary>
    public class CertificateParser
    {
        private readonly X509Certificate2 certificate;
        private readonly List<KeyValuePair<string, string>> subject;

        public CertificateParser(byte[] certificate) : this(new X509Certificate2(certificate))
        {
        }

        public CertificateParser(X509Certificate2 certificate)
        {
            this.certificate = certificate;
            subject = ParseName(certificate.SubjectName.RawData);
        }

        /// <summary>
        /// The subject as comma-separated JSON objects {"Key": OID, "Value": text}, in the order of
        /// the certificate, so that callers can wrap it in [ ].
        /// </summary>
        public string DN
        {
            get { return string.Join(",", subject.Select(a => new JObject { { "Key", a.Key }, { "Value", a.Value } }.ToString(Formatting.None))); }
        }

        public string CommonName => Get("2.5.4.3");
        public string Organization => Get("2.5.4.10");
        public string Snils => Get("1.2.643.100.3");
        public string OGRNValue => Get("1.2.643.100.1");
        public string OGRNIPValue => Get("1.2.643.100.5");
        public string InnUl => Get("1.2.643.100.4");

        /// <summary>
        /// Surname followed by the given names (name and patronymic), null when both are absent.
        /// </summary>
        public string FIO
        {
            get
            {
                string fio = ((Get("2.5.4.4") ?? "") + " " + (Get("2.5.4.42") ?? "")).Trim();
                return fio.Length == 0 ? null : fio;
            }
        }

        public string Issuer => certificate.Issuer;
        public DateTime NotBefore => certificate.NotBefore;
        public DateTime NotAfter => certificate.NotAfter;
        public bool Expired => DateTime.Now > certificate.NotAfter;
        public bool NotYetValid => DateTime.Now < certificate.NotBefore;
        public bool Valid => !Expired && !NotYetValid;
        public string Fingerprint => Utils.Fingerprint(certificate.RawData);

        private string Get(string oid)
        {
            foreach (var a in subject)
                if (a.Key == oid)
                    return a.Value;
            return null;
        }

        /// <summary>
        /// Name ::= SEQUENCE OF SET OF SEQUENCE { OID, value }.
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseName(byte[] der)
        {
            var result = new List<KeyValuePair<string, string>>();
            int pos = 0;
            ReadHeader(der, ref pos);
            while (pos < der.Length)
            {
                int setEnd = ReadHeader(der, ref pos) + pos;
                while (pos < setEnd)
                {
                    ReadHeader(der, ref pos);
                    int oidLength = ReadHeader(der, ref pos);
                    string oid = Utils.der2oid(der.Skip(pos).Take(oidLength).ToArray(), false);
                    pos += oidLength;
                    byte tag = der[pos];
                    int valueLength = ReadHeader(der, ref pos);
                    // BMPString is UTF-16BE; the other string types used in names read as UTF-8.
                    string value = (tag == 0x1E ? Encoding.BigEndianUnicode : Encoding.UTF8).GetString(der, pos, valueLength);
                    pos += valueLength;
                    result.Add(new KeyValuePair<string, string>(oid, value));
                }
            }
            return result;
        }

        /// <summary>
        /// Skips a tag and its length and returns the length.
        /// </summary>
        private static int ReadHeader(byte[] der, ref int pos)
        {
            pos++;
            int length = der[pos++];
            if (length > 0x7F)
            {
                int count = length & 0x7F;
                length = 0;
                while (count-- > 0)
                    length = (length << 8) | der[pos++];
            }
            return length;
        }
    }
}
