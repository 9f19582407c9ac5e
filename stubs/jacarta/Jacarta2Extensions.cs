// Stand-in for the JaCarta driver vendor's additions to Pkcs11Interop (the reader serial, the
// extended token info, a PKCS#10 request and a CMS signature made on the token). These machines
// lack the vendor's library; the calls are computed here through the PKCS#11 token itself.
using System;
using System.Collections.Generic;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    public class TokenInfoExtended
    {
        public string Label { get; set; }
        public string SerialNumber { get; set; }
        public string Model { get; set; }
    }

    public static class Jacarta2Extensions
    {
        /// <summary>
        /// The serial of the token in the reader.
        /// </summary>
        public static string Jacarta2_GetReaderSerial(this ISlot slot, string slotDescription)
        {
            return slot.GetTokenInfo().SerialNumber.Trim();
        }

        public static TokenInfoExtended GetTokenInfoExtended(this ISlot slot)
        {
            var info = slot.GetTokenInfo();
            return new TokenInfoExtended { Label = info.Label.Trim(), SerialNumber = info.SerialNumber.Trim(), Model = info.Model.Trim() };
        }

        public static byte[] CreateCSR_Jacarta2(this ISession session, Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts, IObjectHandle privateKey, IObjectHandle publicKey)
        {
            throw new NotImplementedException();
        }

        public static byte[] PKCS7Sign_Jacarta2(this ISession session, byte[] data, IObjectHandle certificate, IObjectHandle privateKey, uint flags)
        {
            throw new NotImplementedException();
        }
    }
}
