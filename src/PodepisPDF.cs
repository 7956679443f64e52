/*
 * Wraps iTextSharp and BouncyCastle in a COM-visible class that turns an image file into a PDF and
 * adds a detached CMS signature to an existing PDF. Signing starts either from a thumbprint in the
 * Windows certificate store, which goes through Sign2 and pulls the private key out of an
 * X509Certificate2, or from a PKCS#12 file, which goes through Sign1 with a key and chain loaded
 * by BouncyCastle. The public entry points report status as a returned string rather than an
 * exception: "ok" on success, otherwise a message. No state is kept between calls, and each output
 * path is created fresh, overwriting any existing file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelraTra
{
    /// <summary>
    /// The contract COM callers bind to; each method returns a status string, not a value.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IcPodepisPDF
    {
        [System.Runtime.InteropServices.ComVisible(true)]
        string ITestMethod();

        string IImgPDFCreate(string strSouborJPG, string strSouborPDF);
        string IPodepisCertifikatemPodleTP(string strTP, string strHeslo, string strVstup, string strVystup);
        string IPodepisCertifikatemSoubor(string strPFXSoubor, string strHeslo, string strVstup, string strVystup);
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public class cPodepisPDF : IcPodepisPDF
    {
        /// <summary>
        /// Signs the PDF using a PFX key.
        /// </summary>
        /// <param name="src">the source PDF</param>
        /// <param name="dest">the resulting, signed PDF</param>
        /// <param name="chain">the chain of certificates</param>
        /// <param name="pk">the private key</param>
        /// <param name="digestAlgorithm">the digest algorithm, e.g. "SHA-256", "SHA-512", ...</param>
        /// <param name="subfilter">the subfilter</param>
        /// <param name="reason">the reason</param>
        /// <param name="location">the location</param>
        public string Sign1(String src, String dest,
            ICollection<Org.BouncyCastle.X509.X509Certificate> chain, Org.BouncyCastle.Crypto.ICipherParameters pk,
            String digestAlgorithm, iTextSharp.text.pdf.security.CryptoStandard subfilter,
            String reason, String location)
        {
            // Creating the reader and the stamper
            using iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(src);
            using FileStream os = new FileStream(dest, FileMode.Create);
            // Passing '\0' as the version keeps the source PDF's version. The stamper writes into
            // os, which is opened with FileMode.Create, so an existing file at dest is truncated.
            iTextSharp.text.pdf.PdfStamper stamper = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader, os, '\0');
            // Creating the appearance
            iTextSharp.text.pdf.PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            // Creating the signature
            iTextSharp.text.pdf.security.IExternalSignature pks = new iTextSharp.text.pdf.security.PrivateKeySignature(pk, digestAlgorithm);
            try
            {
                // The three nulls leave out CRL, OCSP and timestamp clients, and an estimated size
                // of 0 lets iTextSharp compute the space reserved for the signature itself.
                iTextSharp.text.pdf.security.MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, subfilter);
            }
            catch (CryptographicException ex)
            {
                // Closing the stamper here writes the output file even though signing failed; the
                // file at dest is left on disk.
                stamper.Close();
                // Matching is exact, trailing CR LF included, so a message worded any other way
                // falls to the default text.
                switch (ex.Message)
                {
                    case "Action aborted by user.\r\n":
                        return ex.Message;
                    case "Key not found.\r\n":
                        return "Signature not found in your computer.";
                    default:
                        return "Neplatný podpis, nebo soubor podpisu.";
                }
            }
            stamper.Close();
            return "ok";
        }

        /// <summary>
        /// Signs the PDF using an X509 certificate with a private key.
        /// </summary>
        /// <param name="signature">certificate with its private key</param>
        /// <param name="sourceDocument">the source PDF</param>
        /// <param name="destinationPath">the resulting, signed PDF</param>
        /// <remarks>Signature location is ignored.</remarks>
        public string Sign2(X509Certificate2 signature, string sourceDocument, string destinationPath)
        {
            // Returning before the reader and stream are opened means a null certificate creates
            // no output file.
            if (signature == null)
            {
                return "Invalid signature.";
            }
            using iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(sourceDocument);
            using (FileStream os = new FileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite))
            {
                // Creating the stamper
                using (iTextSharp.text.pdf.PdfStamper stamper = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader, os, '\0'))
                {
                    // Creating the appearance
                    iTextSharp.text.pdf.PdfSignatureAppearance appearance = stamper.SignatureAppearance;

                    // The key is converted to a BouncyCastle parameter because PrivateKeySignature
                    // signs with BouncyCastle keys, not .NET ones.
                    Org.BouncyCastle.Crypto.AsymmetricKeyParameter bouncyPrivateKey;
                    try
                    {
                        // Attempt converting private key from X509 certificate to AsymmetricKeyParameter
                        bouncyPrivateKey = Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(signature.PrivateKey).Private;
                    }
                    catch (CryptographicException e)
                    {
                        // Key not found, pin is incorrect or other unknown problem
                        return e.Message;
                    }
                    catch
                    {
                        // Any failure other than a CryptographicException gets the fixed message;
                        // a CryptographicException's own text goes back unchanged.
                        return "Neplatný podpis, nebo soubor podpisu.";
                    }
                    // Set external signature with hash
                    iTextSharp.text.pdf.security.IExternalSignature pks = new iTextSharp.text.pdf.security.PrivateKeySignature(bouncyPrivateKey, "SHA-256");

                    // The chain holds only the signer's own certificate, reparsed from its DER
                    // bytes, so no intermediate certificates are embedded.
                    var certParser = new Org.BouncyCastle.X509.X509CertificateParser();
                    var keyChain = new[] { certParser.ReadCertificate(signature.RawData) };

                    // Sign
                    try
                    {
                        // Unlike Sign1, the digest is fixed at SHA-256 and the subfilter at CMS.
                        iTextSharp.text.pdf.security.MakeSignature.SignDetached(appearance, pks, keyChain, null, null, null, 0, iTextSharp.text.pdf.security.CryptoStandard.Cms);
                    }
                    catch (CryptographicException e)
                    {
                        stamper.Close();
                        switch (e.Message)
                        {
                            case "Action aborted by user.\r\n":
                                return e.Message;
                            case "Key not found.\r\n":
                                return "Signature not found in your computer.";
                            default:
                                return "Neplatný podpis, nebo soubor podpisu.";
                        }
                    }
                    stamper.Close();
                    return "ok";
                }
            }
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string ITestMethod()
        { 
            // Returns a fixed string and touches no files or state.
            return "A jsme v .NET";
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public string IImgPDFCreate (string strSouborJPG, string strSouborPDF)
        {

            try
            {
                // A4 page with 10-point margins on every side.
                iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10, 10, 10, 10);
                using FileStream os = new FileStream(strSouborPDF, FileMode.Create);
                // The writer must be attached before doc.Open, otherwise the document has nowhere
                // to write its content.
                iTextSharp.text.pdf.PdfWriter.GetInstance(doc, os);

                doc.Open();

                // GetInstance works out the format from the file's content.
                iTextSharp.text.Image jpg = iTextSharp.text.Image.GetInstance(strSouborJPG);
                doc.Add(jpg);

                // Close flushes the page and finishes the PDF; "ok" is returned only after that
                // succeeds.
                doc.Close();
                return "ok";
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing input file, comes back as the exception's
                // message.
                return ex.Message;
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public string IPodepisCertifikatemPodleTP(string strTP, string strHeslo, string strVstup, string strVystup)
        {
            try
            {

                // Opens the current user's personal store; OpenExistingOnly stops the call from
                // creating a store that does not exist.
                X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection findResult = store.Certificates;

                // With validOnly true, only certificates that pass chain validation are kept, so a
                // matching but expired or untrusted certificate is dropped.
                findResult = findResult.Find(X509FindType.FindByThumbprint, strTP, true);

                X509Certificate cert = findResult.OfType<X509Certificate2>().FirstOrDefault();
                // The match is copied into a new X509Certificate2 before the store is closed.
                X509Certificate2 xCert = new X509Certificate2(cert);

                store.Close();

                // Status strings from Sign2 pass through unchanged; only exceptions thrown on the
                // way are turned into the fixed message below.
                return Sign2(xCert, strVstup, strVystup );

            }
            catch
            {
                return "Chyba při podpisu PDF dokumentu";
            }

            
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        public string IPodepisCertifikatemSoubor(string strPFXSoubor, string strHeslo, string strVstup, string strVystup)
        {
            char[] password;
            // An empty strHeslo becomes a null password for the PKCS#12 load, so "" gives null,
            // while "abc" gives the array ['a','b','c'].
            if (strHeslo.Length > 0)
            {
                password = strHeslo.ToCharArray();
            }
            else
            {
                password = null;
            }

            try
            {

                Org.BouncyCastle.Pkcs.Pkcs12Store pk12 = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
                pk12.Load(new FileStream(strPFXSoubor, FileMode.Open), password);
                String alias = "";
                ICollection<Org.BouncyCastle.X509.X509Certificate> chain = new List<Org.BouncyCastle.X509.X509Certificate>();
                // Takes the first alias that holds a private key entry; later key entries are
                // ignored.
                foreach (string aliasEntry in pk12.Aliases)
                {
                    if (pk12.IsKeyEntry(aliasEntry) && pk12.GetKey(aliasEntry).Key.IsPrivate)
                    {
                        alias = aliasEntry;
                        break;
                    }
                }
                // Exceptions from these lookups, such as a wrong password or a damaged file, are
                // caught by the outer handler and not the inner one.
                Org.BouncyCastle.Pkcs.AsymmetricKeyEntry pk = pk12.GetKey(alias);
                // The chain comes from the PKCS#12 file, so any intermediates stored there are
                // embedded in the signature.
                foreach (Org.BouncyCastle.Pkcs.X509CertificateEntry certificateEntry in pk12.GetCertificateChain(alias))
                {
                    chain.Add(certificateEntry.Certificate);
                }
                // The as-cast keeps only an RSA CRT private key; a key of any other type yields
                // null here.
                Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters pkParam = pk.Key as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters;
                try
                {
                    return Sign1(strVstup, strVystup, chain, pkParam, "SHA-256", iTextSharp.text.pdf.security.CryptoStandard.Cms, "" , "");
                }
                catch (Exception ex)
                {
                    // Exceptions thrown while signing get the exception's own text appended after
                    // a line break.
                    return "Chyba při podpisu PDF dokumentu. \n\r" + ex.Message;
                }

            }
            catch
            {
                // A load or lookup failure returns a fixed message that points at a wrong password
                // or a damaged certificate file.
                return "Chyba při podpisu PDF dokumentu. \n\rNesprávně zadané heslo, nebo je poškozen soubor certifikátu";
            }
        }
    }
}
