/*
 * Checks that a signed XML license file named pdr.lic, placed next to the executable, was signed
 * with the key of a certificate embedded in the assembly. The check then requires that the
 * license's host name matches this machine and that its expiration date, if any, has not passed.
 * The signature is verified first, then removed so the rest of the XML can be deserialized into a
 * LicenseEntity. Every failure is reported on the console and yields false instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Net;

namespace pdrcmd
{
    /// <summary>
    /// This class manages the license (status and expiration date)
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Initializes an instance of LicenseManager class
        /// </summary>
        public LicenseManager()
        {
        }
        
        /// <summary>
        /// Method to verify signature of the pdr.lic file
        /// </summary>
        /// <param name="dataVolumeInTByte"></param>
        /// <returns></returns>
        public bool VerifyLicense(out ulong dataVolumeInTByte)
        {
            // Starts as false; only a matching host with a valid or missing expiration date sets
            // it to true.
            bool returnStatus = false;
            string machineName = string.Empty;
            // The out value is zero unless a licensed host's DataVolume is read.
            dataVolumeInTByte = 0;

            try
            {
                // Read first so that the closing hint can name the machine even if a later step
                // fails.
                machineName = Dns.GetHostName();

                byte[] licCerBytes;
                var resourceAssembly = Assembly.GetExecutingAssembly();

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The certificate is embedded in the assembly; if the resource were absent the
                    // resulting exception would land in the outer catch.
                    var cerStream = resourceAssembly.GetManifestResourceStream("pdrcmd.LicenseVerify.cer");
                    cerStream.CopyTo(memoryStream);
                    licCerBytes = memoryStream.ToArray();
                }

                string licPath = string.Empty;
                // The license file is looked up in the directory that holds the executing
                // assembly.
                licPath = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().Location).LocalPath), "pdr.lic");

                if (System.IO.File.Exists(licPath))
                {
                    string licDoc = System.IO.File.ReadAllText(licPath);
                    X509Certificate2 licKeyCer = new X509Certificate2(licCerBytes);
                    // Only the certificate's RSA public key is needed to check the signature.
                    RSA inKey = (RSA)licKeyCer.PublicKey.Key;

                    XmlDocument docLicense = new XmlDocument();
                    docLicense.LoadXml(licDoc);

                    // A failed signature check stops here, before any license field is read.
                    if (VerifyXML(docLicense, inKey))
                    {
                        string licFileContent = string.Empty;
                        LicenseEntity objLicense = new LicenseEntity();
                        XmlNodeList nodes = docLicense.GetElementsByTagName("Signature");
                        // The Signature element is removed so that XmlSerializer sees only the
                        // license fields.
                        docLicense.DocumentElement.RemoveChild(nodes[0]);
                        licFileContent = docLicense.OuterXml;

                        XmlSerializer serializer = new XmlSerializer(typeof(LicenseEntity), new Type[] { objLicense.GetType() });
                        using (StringReader reader = new StringReader(licFileContent))
                        {
                            objLicense = (LicenseEntity)serializer.Deserialize(reader);

                            // The host matches when the local name equals the licensed name
                            // ignoring case, or equals its first dot-separated label, e.g. a
                            // license for "alpha.lab" matches a machine named "alpha".
                            if (string.Compare(machineName.ToLower(), objLicense.HostName.ToLower()) == 0 || string.Compare(machineName.ToLower(), objLicense.HostName.ToLower().Split('.')[0]) == 0)
                            {
                                // An empty expiration date means the license does not expire.
                                if (string.IsNullOrEmpty(objLicense.ExpirationDateTime))
                                {
                                    returnStatus = true;
                                }
                                else
                                {
                                    DateTime dt;
                                    if (DateTime.TryParseExact(objLicense.ExpirationDateTime, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                                    {
                                        // Adding one day minus one tick gives the last instant of
                                        // the expiration day, so a license stays valid through the
                                        // whole of that local day.
                                        if (dt.AddDays(1).AddTicks(-1) > DateTime.Now)
                                        {
                                            returnStatus = true;
                                        }
                                        else
                                        {
                                            Console.WriteLine("Failed to verify license (VerifyLicense): License validity is expired");
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Failed to verify license (VerifyLicense): License expiration date is wrongly formatted");
                                    }
                                }

                                // The data volume is read for any matching host; an empty value
                                // means zero, which callers treat as no limit.
                                if (string.IsNullOrEmpty(objLicense.DataVolume))
                                {
                                    dataVolumeInTByte = 0;
                                }
                                else
                                {
                                    // Parsed as a whole number of terabytes.
                                    dataVolumeInTByte = Convert.ToUInt64(objLicense.DataVolume);
                                }
                            }
                            else
                            {
                                Console.WriteLine("Failed to verify license (VerifyLicense): License is not assign to current host");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Failed to verify license (VerifyLicense): Wrong license key provided");
                    }
                }
                else
                {
                    Console.WriteLine("Failed to verify license (VerifyLicense): License file does not exist");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to verify license (VerifyLicense): " + e.Message);
            }

            // The request hint appears only on failure and only when the host name was obtained.
            if (!returnStatus && !string.IsNullOrEmpty(machineName))
            {
                Console.WriteLine("Please request license for '" + machineName + "'");
            }

            return returnStatus;
        }

        /// <summary>
        /// Method to verify XML signature
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="Key"></param>
        /// <returns></returns>
        private bool VerifyXML(XmlDocument Doc, RSA Key)
        {
            // Check arguments.
            if (Doc == null)
                throw new ArgumentException("Doc");
            // Null arguments are rejected before the signature is parsed.
            if (Key == null)
                throw new ArgumentException("Key");

            // Create a new SignedXml object.
            SignedXml signedXml = new SignedXml(Doc);

            // Find the "Signature" node and create a new XmlNodeList object.
            XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");

            // Throw an exception if no signature was found.
            if (nodeList.Count <= 0)
            {
                // These exceptions propagate to VerifyLicense's catch, which prints the message
                // and returns false.
                throw new CryptographicException("No Signature was found in the document.");
            }

            // Only one signature for the entire XML document is supported.
            // Throw an exception if more than one signature was found.
            if (nodeList.Count >= 2)
            {
                // Exactly one Signature element is accepted; two or more are rejected.
                throw new CryptographicException("More that one signature was found for the document.");
            }

            // Load the first <signature> node.  
            signedXml.LoadXml((System.Xml.XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key);
        }
    
    }
}
