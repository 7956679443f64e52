/*
 * Tests the cPodepisPDF methods through the IcPodepisPDF interface, each test working on files in
 * a temporary folder that the instance creates and Dispose deletes with its contents. Vstup makes
 * the input PDF from sample.jpg beside the test assembly, Certifikat makes a short-lived
 * self-signed RSA certificate, and OverPodpis reopens a signed PDF to check its signature. Signing
 * is tested from a PFX file and from the current user's certificate store, each with a success
 * case and a failure case.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using MelraTra;
using Xunit;

public class PodepisPDFTests : IDisposable
{
    private readonly IcPodepisPDF podpis = new cPodepisPDF();
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private string Vstup()
    {
        string pdf = Path.Combine(dir, "vstup.pdf");
        Assert.Equal("ok", podpis.IImgPDFCreate(Path.Combine(AppContext.BaseDirectory, "sample.jpg"), pdf));
        return pdf;
    }

    private static X509Certificate2 Certifikat(string subject)
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The certificate is valid from one day ago to one day ahead; reloading it from PFX with
        // Exportable gives a key that can be exported again, which the PFX file test needs.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx, "heslo"), "heslo", X509KeyStorageFlags.Exportable);
    }

    private static void OverPodpis(string pdf, string subject)
    {
        // Passes only if the PDF holds exactly one signature, its PKCS#7 data verifies, and the
        // signer's subject matches the expected name.
        AcroFields fields = new PdfReader(pdf).AcroFields;
        var names = fields.GetSignatureNames();
        Assert.Single(names);
        PdfPkcs7 pkcs7 = fields.VerifySignature(names[0]);
        Assert.True(pkcs7.Verify());
        Assert.Equal(subject, pkcs7.SigningCertificate.SubjectDN.ToString());
    }

    [Fact]
    public void ITestMethodAnswers()
    {
        Assert.Equal("A jsme v .NET", podpis.ITestMethod());
    }

    [Fact]
    public void IImgPDFCreateWritesOneA4Page()
    {
        PdfReader reader = new PdfReader(Vstup());
        Assert.Equal(1, reader.NumberOfPages);
        Assert.Equal(iTextSharp.text.PageSize.A4.Width, reader.GetPageSize(1).Width);
        Assert.Equal(iTextSharp.text.PageSize.A4.Height, reader.GetPageSize(1).Height);
    }

    [Fact]
    public void IImgPDFCreateAnswersTheErrorForAMissingJpeg()
    {
        string missing = Path.Combine(dir, "chybi.jpg");
        string answer = podpis.IImgPDFCreate(missing, Path.Combine(dir, "out.pdf"));
        Assert.Contains(missing, answer);
    }

    [Fact]
    public void IPodepisCertifikatemSouborSignsWithThePfxKey()
    {
        string pfx = Path.Combine(dir, "cert.pfx");
        using (X509Certificate2 cert = Certifikat("CN=Soubor"))
        {
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "tajne"));
        }
        string vystup = Path.Combine(dir, "podepsany.pdf");
        Assert.Equal("ok", podpis.IPodepisCertifikatemSoubor(pfx, "tajne", Vstup(), vystup));
        OverPodpis(vystup, "CN=Soubor");

        string spatny = Path.Combine(dir, "spatne.pdf");
        // A wrong password must give this fixed message and leave no output file behind.
        Assert.Equal("Chyba při podpisu PDF dokumentu. \n\rNesprávně zadané heslo, nebo je poškozen soubor certifikátu",
            podpis.IPodepisCertifikatemSoubor(pfx, "spatne", Vstup(), spatny));
        Assert.False(File.Exists(spatny));
    }

    [Fact]
    public void IPodepisCertifikatemPodleTPSignsWithTheStoreCertificate()
    {
        using X509Certificate2 cert = Certifikat("CN=Uloziste");
        using X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        using X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        my.Open(OpenFlags.ReadWrite);
        root.Open(OpenFlags.ReadWrite);
        try
        {
            my.Add(cert);
            // Root receives a copy built from the raw certificate bytes only, so it has no private
            // key.
            root.Add(X509CertificateLoader.LoadCertificate(cert.RawData));
            string vystup = Path.Combine(dir, "podepsany.pdf");
            Assert.Equal("ok", podpis.IPodepisCertifikatemPodleTP(cert.Thumbprint, "", Vstup(), vystup));
            OverPodpis(vystup, "CN=Uloziste");
        }
        finally
        {
            // The finally block removes the certificates even when an assert fails, so the store
            // keeps no test certificates; after removal, the same thumbprint must give the bare
            // error message.
            my.Remove(cert);
            root.Remove(cert);
        }
        Assert.Equal("Chyba při podpisu PDF dokumentu",
            podpis.IPodepisCertifikatemPodleTP(cert.Thumbprint, "", Vstup(), Path.Combine(dir, "nic.pdf")));
    }
}
