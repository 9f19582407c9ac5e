/*
 * Binds the PKCS11Token base to the library file jcPKCS11-2.dll and keeps a process-wide map from
 * upper-cased reader serial to slot, which is rebuilt from the slots that have a token present
 * whenever a lookup misses. Certificate attributes, CSR creation and PKCS#7 signing go through
 * session extension methods that are given the base class's key and certificate handles.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Slot = Net.Pkcs11Interop.HighLevelAPI.ISlot;
using SlotInfo = Net.Pkcs11Interop.HighLevelAPI.ISlotInfo;
using ObjectAttribute = Net.Pkcs11Interop.HighLevelAPI.IObjectAttribute;
using System;
using System.Collections.Generic;

namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    class Jacarta2PKCS11 : PKCS11Token
    {
        /// <summary>
        /// Shared by every instance. Keys are the upper-cased serials from Enumerate, and
        /// TryGetValue here is case-sensitive, so a lookup must use the same case to find a slot.
        /// </summary>
        internal static Dictionary<string, Slot> slots = new Dictionary<string, Slot>();
        static readonly object locker = new object();

        public Jacarta2PKCS11() : base("jcPKCS11-2.dll") { }

        /// <summary>
        /// On a miss, rebuilds the map once and looks again, returning null if the serial is still
        /// absent. Enumerate takes the same lock, which is allowed because a lock can be re-entered
        /// by the thread that holds it.
        /// </summary>
        internal override Slot FindSlot(string Serial)
        {
            Slot slot = null;
            lock (locker)
            {
                if (!slots.TryGetValue(Serial, out slot))
                {
                    Enumerate();
                    slots.TryGetValue(Serial, out slot);
                }
            }
            return slot;
        }

        /// <summary>
        /// Clears the map before refilling it, so readers that are gone drop out. Slots whose
        /// reader serial comes back null are skipped, and a repeated serial makes Add throw.
        /// </summary>
        internal List<string> Enumerate()
        {
            List<string> serials = new List<string>();
            lock (locker)
            {
                slots.Clear();
                foreach (Slot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                {
                    SlotInfo sInfo = slot.GetSlotInfo();

                    var serial = slot.Jacarta2_GetReaderSerial(sInfo.SlotDescription)?.ToUpper();

                    if (serial != null)
                    {
                        slots.Add(serial, slot);
                        serials.Add(serial);
                    }
                }
            }
            return serials;
        }

        /// <summary>
        /// Adds only one attribute: CKA_SUBJECT, set to the common name that CertificateParser
        /// reads from the certificate bytes.
        /// </summary>
        internal override List<ObjectAttribute> GetAdditionalAttributes(byte[] bCertificate)
        {
            List<ObjectAttribute> extraAttrs = new List<ObjectAttribute>();

            Common.CertificateParser parser = new Common.CertificateParser(bCertificate);

            extraAttrs.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, parser.CommonName));

            return extraAttrs;
        }

        internal override byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
        {
            return session.CreateCSR_Jacarta2(dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        internal override byte[] makeSignature(byte[] data, uint flags)
        {
            return session.PKCS7Sign_Jacarta2(data, hCertificate, hPrivateKey, flags);
        }
    }
}
