/*
 * Binds the generic PKCS#11 token logic to one vendor library and keeps a static serial-to-slot
 * map shared by all instances. Enumerate rebuilds that map under a lock from slots with a token
 * present, and FindSlot re-enumerates once when a serial is missing. Request and signature
 * creation go to session extension methods using key and certificate handles held by the base
 * class.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.X509Store;
using Net.Pkcs11Interop.LowLevelAPI41;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    class RutokenECP2PKCS11 : PKCS11Token
    {
        /// <summary>
        /// список найденных в системе слотов
        /// </summary>
        internal static Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

        internal static Dictionary<string, string> models = new Dictionary<string, string>();

        /// <summary>
        /// Guards the shared slots map across instances and threads.
        /// </summary>
        private static readonly object locker = new object();

        public RutokenECP2PKCS11() : base("rtPKCS11ECP.dll")
        {
        }

        /// <summary>
        /// Keys are stored in upper case, so Serial must be upper case to match; a miss triggers
        /// one full re-enumeration before the second lookup.
        /// </summary>
        internal override Slot FindSlot(string Serial)
        {
            Slot slot = null;
            lock (locker) {
                if (!slots.TryGetValue(Serial, out slot)) Enumerate();
                slots.TryGetValue(Serial, out slot);
            }
            return slot;
        }

        /// <summary>
        /// The firmware version is compared as a string, for example "20.00" gives 2 and "30.00"
        /// gives 3.
        /// </summary>
        internal void SetVersion(string Serial, string strDriverVersion)
        {
            Slot slot = FindSlot(Serial);
            if (slot != null) {
                TokenInfo info = slot.GetTokenInfo();
                Version = "30.00".CompareTo(info.FirmwareVersion) > 0 ? 2 : 3;
            }
            this.strDriverVersion = strDriverVersion;
        }

        /// <summary>
        /// Clears and refills the map; only tokens with the exact model string and a non-null
        /// serial are kept, under upper-cased serials.
        /// </summary>
        internal List<string> Enumerate()
        {
            List<string> serials = new List<string>();
            lock (locker) {
                slots.Clear();
                List<Slot> lstSlot = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                foreach (Slot slot in lstSlot) {
                    TokenInfo info = slot.GetTokenInfo();
                    Version = "30.00".CompareTo(info.FirmwareVersion) > 0 ? 2 : 3;
                    Model = info.Model;
                    if (Model == "Rutoken ECP" && info.SerialNumber != null) {
                        Shared.Log($"info.Model: {Model}, Version: {Version}");
                        slots.Add(info.SerialNumber.ToUpper(), slot);
                        serials.Add(info.SerialNumber.ToUpper());
                    }
                }
            }
            return serials;
        }

        /// <summary>
        /// No extra attributes are added for this token.
        /// </summary>
        internal override List<ObjectAttribute> GetAdditionalAttributes(byte[] bCertificate)
        {
            return new List<ObjectAttribute>();
        }

        internal override byte[] makeCSR(
            Dictionary<string, string> dn,
            Dictionary<string, string> attrs,
            Dictionary<string, string> exts)
        {
            return session.CreateCSR_Rutoken2(dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        internal override byte[] makeSignature(byte[] data, uint flags)
        {
            return session.PKCS7Sign_Rutoken2(data, hCertificate, hPrivateKey, flags);
        }
    }
}
