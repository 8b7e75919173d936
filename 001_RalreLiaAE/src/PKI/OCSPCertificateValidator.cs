/*
 * Checks a certificate's revocation status online. ValidateCertificateOCSP takes a responder URL,
 * the certificate's serial number in hex and the issuing CA certificate. It builds a single-entry
 * OCSP request with a random nonce, POSTs it and reads the whole reply. VerifyOcspResponse then
 * checks that a successful reply is signed by the CA or by a delegated OCSP signer the CA issued,
 * echoes the nonce and answers the same certificate ID. MakeOcspResponse returns true for a good
 * status and throws for revoked, unknown or unsuccessful replies. Network, parsing and
 * verification errors propagate to the caller.
 */
using System;
using System.Net;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using System.Collections;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;


namespace RalreLia.AE.PKI
{
    //This class provide methods to validate a signature using OCSP

    public class OCSPCertificateValidator
   {

   public static bool ValidateCertificateOCSP (
      string ocspUrl,
      string usrCertSerialNumber,
      System.Security.Cryptography.X509Certificates.X509Certificate2 caCert)
   {

      // The .NET certificate is re-parsed into a BouncyCastle one so that it can build the
      // certificate ID and verify signatures.
      Org.BouncyCastle.X509.X509Certificate bcCert = new X509CertificateParser().ReadCertificate(caCert.GetRawCertData());
      
      // The serial number is read as base 16; for example, "1A2B" becomes 6699.
      BigInteger serialNr = new BigInteger(usrCertSerialNumber, 16);
      Stream requestStream = null;
      Stream responseStream = null;
      try
      {
        

        HttpWebRequest req = (HttpWebRequest) WebRequest.Create(ocspUrl);

        // Post request to the responder for the above cert
        req.Method = "POST";
        req.ContentType = "application/ocsp-request";

       // The body is written only after Method and ContentType are set, because these cannot
       // change once the request stream has been opened.
       requestStream =  req.GetRequestStream();

        byte[] ocspPackage = GetOcspPackage(serialNr, bcCert);

        requestStream.Write(ocspPackage, 0, ocspPackage.Length);
        requestStream.Flush();
        requestStream.Close();      

        WebResponse resp = req.GetResponse();
        responseStream = resp.GetResponseStream();

        MemoryStream buffer = new MemoryStream();
        // The response is buffered into bytes because it is parsed twice, once for verification
        // and once for the status.
        responseStream.CopyTo(buffer);
        byte[] respBytes = buffer.ToArray();

        // Verification runs before the status is read. An unsuccessful reply skips verification
        // here and is then rejected by MakeOcspResponse.
        VerifyOcspResponse(new OcspResp(respBytes), bcCert, new OcspReq(ocspPackage));

        return MakeOcspResponse(new MemoryStream(respBytes));
      }
      finally
      {
        if (requestStream != null)
          requestStream.Close();
        if (responseStream != null)
          responseStream.Close();
      }
    }
	
	 static byte[] GetOcspPackage(BigInteger serialNr, Org.BouncyCastle.X509.X509Certificate caCert)
  {
    OcspReqGenerator gen = new OcspReqGenerator();

    // The OID is SHA-1, which CertificateID uses to hash the CA's name and key alongside the
    // serial number.
    CertificateID id = new CertificateID("1.3.14.3.2.26", caCert, serialNr);

    // Exactly one request is added, which is why VerifyOcspResponse compares only the first entry
    // of each list.
    gen.AddRequest(id);
    gen.SetRequestExtensions(GetExtensions());
    return gen.Generate().GetEncoded();
  }
  static X509Extensions GetExtensions()

  {
    // Add a Nonce to the request
    ArrayList oids = new ArrayList();
    ArrayList values = new ArrayList();
    byte[] nonceBuf = new byte[16];
    SecureRandom random = new SecureRandom();
    // Sixteen fresh random bytes per request let VerifyOcspResponse reject a reply that was not
    // produced for this request.
    random.NextBytes(nonceBuf);

    oids.Add(OcspObjectIdentifiers.PkixOcspNonce);

    // The extension is non-critical, and the nonce is wrapped in two OCTET STRINGs. Because the
    // sent and received values are compared by their octets, the responder must echo the same
    // encoding.
    X509Extension nonce = new X509Extension(false, new DerOctetString(new DerOctetString(nonceBuf)));
    values.Add(nonce);

    return new X509Extensions(oids, values);
  }


  static void VerifyOcspResponse(OcspResp resp, Org.BouncyCastle.X509.X509Certificate caCert, OcspReq request)
  {
    // Anything other than Successful returns without checks; MakeOcspResponse then throws with
    // that status.
    if (resp.Status != OcspRespStatus.Successful)
        return;
    BasicOcspResp brep = (BasicOcspResp)resp.GetResponseObject();
    if (brep == null || !IsSignedByIssuer(brep, caCert))
        throw new OcspException("OCSP response signature could not be verified");

    Asn1OctetString sentNonce = request.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
    Asn1OctetString recvNonce = brep.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
    // A reply with no nonce is rejected, as is a reply whose nonce differs from the one sent.
    if (sentNonce == null || recvNonce == null
        || !Org.BouncyCastle.Utilities.Arrays.AreEqual(sentNonce.GetOctets(), recvNonce.GetOctets()))
        throw new OcspException("OCSP response nonce does not match the request");

    Req[] reqs = request.GetRequestList();
    SingleResp[] singles = brep.Responses;
    if (singles == null || singles.Length == 0 || !singles[0].GetCertID().Equals(reqs[0].GetCertID()))
        throw new OcspException("OCSP response does not match the requested certificate");
  }

  static bool IsSignedByIssuer(BasicOcspResp brep, Org.BouncyCastle.X509.X509Certificate caCert)
  {
    try
    {
        // The first attempt treats the CA key as the signer. A failure or an exception falls
        // through to the embedded certificates.
        if (brep.Verify(caCert.GetPublicKey()))
            return true;
    }
    catch (Exception) { }

    Org.BouncyCastle.X509.X509Certificate[] certs = brep.GetCerts();
    if (certs == null)
        return false;
    // A candidate is accepted only if the CA signed it, it is currently valid, it carries the OCSP
    // signing extended key usage and its key verifies the reply. Exceptions are swallowed per
    // certificate, so one bad entry does not stop the loop.
    foreach (Org.BouncyCastle.X509.X509Certificate cert in certs)
    {
        try
        {
            cert.Verify(caCert.GetPublicKey());
            cert.CheckValidity();
            IList eku = cert.GetExtendedKeyUsage();
            if (eku != null && eku.Contains(KeyPurposeID.IdKPOcspSigning.Id) && brep.Verify(cert.GetPublicKey()))
                return true;
        }
        catch (Exception) { }
    }
    return false;
  }

  static bool MakeOcspResponse(Stream inStr)
  {


    OcspResp or = new OcspResp(inStr);
    BasicOcspResp brep = (BasicOcspResp)or.GetResponseObject();
    if (or.Status != OcspRespStatus.Successful)
    {
        throw new OcspException("OCSP response status: " + or.Status);
    }
    SingleResp[] resp = brep.Responses;
    // Only the first SingleResp is read, matching the single request that was sent.
    SingleResp s = resp[0];

    // Get certificate status from OCSP response
    object status = s.GetCertStatus();

    // BouncyCastle reports a good status as null. Revoked and unknown throw, and any other status
    // object gives false.
    if (status == null) { return true; }
    else if (status is RevokedStatus) { throw new Exception("REVOKED"); }
    else if (status is UnknownStatus) { throw new Exception("UNKNOWN"); }
      return false;
  }	



    }
}
