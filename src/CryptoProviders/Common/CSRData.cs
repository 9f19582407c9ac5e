/*
 * Reads a certificate request described as XML into typed fields, all filled in one pass by the
 * constructor. The subject's OID/value pairs go into a dictionary, key-usage flags become enum
 * values, and extended usages and policies are kept as OID strings in document order. Each
 * extension section also carries a critical flag, read from its attribute. The signature and key
 * algorithm OIDs are read last. Nothing is reparsed later, so the getters only return what the
 * constructor stored.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace GARDELIX.CryptoProviders.Common
{
    public class CsrData
    {
        /// <summary>
        /// OID text from SignAlgorithm/OID/Key, set at the end of the constructor.
        /// </summary>
        public string signatureAlgorithmId;
        public string keyParametersId;
        public string xmlCSRData;
        public string Organization
        {
            get
            {
                string res = null;
                distinguishedName.TryGetValue("2.5.4.10", out res);
                return res;
            }
        }
        /// <summary>
        /// Returns the value of the first Text or CDATA child, or null for an element with neither
        /// (such as an empty "&lt;Key/&gt;"), so every field filled through it may hold null.
        /// </summary>
        string NodeText(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.NodeType == XmlNodeType.Text || child.NodeType == XmlNodeType.CDATA)
                    return child.Value;
            return null;
        }
        /// <summary>
        /// Maps subject attribute OID strings to their values.
        /// </summary>
        public Dictionary<string, string> distinguishedName = new Dictionary<string, string>();
        public BasicKeyUsage basicKeyUsage = new BasicKeyUsage();
        public ExtendedKeyUsage extendedKeyUsage = new ExtendedKeyUsage();
        public CertificatePolicies certificatePolicies = new CertificatePolicies();
        public BasicConstraints basicConstraints = new BasicConstraints();

        /// <summary>
        /// Same as calling the constructor: the string is parsed at once and any XML or structure
        /// error is thrown here.
        /// </summary>
        public static CsrData FromString(string xmlCSRData) => new CsrData(xmlCSRData);
        public string CsrDataString => xmlCSRData;
        public string SignatureAlgorithmId => signatureAlgorithmId;
        public string KeyParametersId => keyParametersId;
        public Dictionary<string, string> DistinguishedName => distinguishedName;
        public BasicKeyUsage BasicKeyUsage => basicKeyUsage;
        public ExtendedKeyUsage ExtendedKeyUsage => extendedKeyUsage;
        public CertificatePolicies CertificatePolicies => certificatePolicies;
        public BasicConstraints BasicConstraints => basicConstraints;

        public CsrData(string xmlCSRData)
        {
            this.xmlCSRData = xmlCSRData;
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser fetches no external DTDs or entities named in the
            // input.
            doc.XmlResolver = null;
            doc.LoadXml(xmlCSRData);
            XmlNodeList list = doc.SelectNodes("//Subject/OID");
            foreach (XmlNode node in list)
            {
                string key = "";
                string value = "";
                foreach (XmlNode child in node.ChildNodes)
                {
                    if ("Key".Equals(child.Name)) key = NodeText(child);
                    if ("Value".Equals(child.Name)) value = NodeText(child);
                }
                // Add throws on a repeated Key. A missing Key element leaves key as "", but an
                // empty one gives null, which Add rejects.
                this.distinguishedName.Add(key, value);
            }
            // SelectSingleNode returns null when the element is absent, and GetNamedItem returns
            // null when the attribute is absent; either case ends in a NullReferenceException. The
            // comparison is case-sensitive, so "True" reads as false.
            XmlNode basicKeyUsageNode = doc.SelectSingleNode("//BasicKeyUsage");
            basicKeyUsage.critical = "true".Equals(basicKeyUsageNode.Attributes.GetNamedItem("critical").Value);
            BasicKeyUsages usage;
            foreach (XmlNode flag in doc.SelectNodes("//BasicKeyUsage/Flag"))
            {
                // Matches names ignoring case, so "KEYCERTSIGN" gives keyCertSign. Unknown names
                // are skipped silently. A numeric string also parses, e.g. "5" gives keyCertSign.
                if (Enum.TryParse(NodeText(flag), true, out usage)) basicKeyUsage.usages.Add(usage);
            }
            XmlNode extendedKeyUsageNode = doc.SelectSingleNode("//ExtendedKeyUsage");
            extendedKeyUsage.critical = "true".Equals(extendedKeyUsageNode.Attributes.GetNamedItem("critical").Value);
            // Only the Key child of each OID is kept; repeated OIDs are added again.
            foreach (XmlNode key in doc.SelectNodes("//ExtendedKeyUsage/OID/Key"))
                extendedKeyUsage.usages.Add(NodeText(key));
            XmlNode certificatePoliciesNode = doc.SelectSingleNode("//CertificatePolicies");
            certificatePolicies.critical = "true".Equals(certificatePoliciesNode.Attributes.GetNamedItem("critical").Value);
            foreach (XmlNode policy in doc.SelectNodes("//CertificatePolicies/OID/Key")) certificatePolicies.policies.Add(NodeText(policy));
            XmlNode basicConstraintsNode = doc.SelectSingleNode("//BasicConstraints");
            basicConstraints.critical = "true".Equals(basicConstraintsNode.Attributes.GetNamedItem("critical").Value);
            // Reads the CA flag the same case-sensitive way; a missing ca attribute throws.
            basicConstraints.ca = "true".Equals(basicConstraintsNode.Attributes.GetNamedItem("ca").Value);
            // no critical attribute for signature algorithm and key params
            XmlNode signAlgOIDKeyNode = doc.SelectSingleNode("//SignAlgorithm/OID/Key");
            // If the element is missing, NodeText gets null and throws on node.ChildNodes.
            signatureAlgorithmId = NodeText(signAlgOIDKeyNode);
            XmlNode keyParamOIDKeyNode = doc.SelectSingleNode("//KeyAlgorithm/OID/Key");
            keyParametersId = NodeText(keyParamOIDKeyNode);
        }
    }

    /// <summary>
    /// Key usage bits by their X.509 names, as the Flag elements of the request XML spell them.
    /// </summary>
    public enum BasicKeyUsages
    {
        digitalSignature,
        nonRepudiation,
        keyEncipherment,
        dataEncipherment,
        keyAgreement,
        keyCertSign,
        cRLSign,
        encipherOnly,
        decipherOnly
    }

    /// <summary>
    /// Holds the usage flags in the order the Flag elements appear; duplicates are kept.
    /// </summary>
    public class BasicKeyUsage
    {
        public bool critical;
        public List<BasicKeyUsages> usages = new List<BasicKeyUsages>();
    }

    public class ExtendedKeyUsage
    {
        public bool critical;
        public List<string> usages = new List<string>();
    }

    public class CertificatePolicies
    {
        public bool critical;
        public List<string> policies = new List<string>();
    }

    public class BasicConstraints
    {
        public bool critical;
        public bool ca;
    }
}
