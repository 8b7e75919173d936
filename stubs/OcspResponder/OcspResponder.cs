// Stand-in for a CA's OCSP responder. At start it generates a test CA and two certificates it
// issued, one good and one revoked, then answers OCSP requests on 127.0.0.1 with responses signed
// by the CA that echo the request's nonce.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace OcspResponder
{
	public class OcspResponder : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly AsymmetricCipherKeyPair caKeys;

		public X509Certificate CaCertificate { get; }
		public X509Certificate GoodCertificate { get; }
		public X509Certificate RevokedCertificate { get; }
		public string Url { get; }

		public OcspResponder()
		{
			var generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
			caKeys = generator.GenerateKeyPair();
			CaCertificate = Issue(BigInteger.One, "CN=Test CA", caKeys.Public);
			GoodCertificate = Issue(BigInteger.ValueOf(0x1001), "CN=Good Holder", generator.GenerateKeyPair().Public);
			RevokedCertificate = Issue(BigInteger.ValueOf(0x1002), "CN=Revoked Holder", generator.GenerateKeyPair().Public);

			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private X509Certificate Issue(BigInteger serial, string subject, AsymmetricKeyParameter publicKey)
		{
			var generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(serial);
			generator.SetIssuerDN(new X509Name("CN=Test CA"));
			generator.SetSubjectDN(new X509Name(subject));
			generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
			generator.SetPublicKey(publicKey);
			return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKeys.Private));
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (HttpListenerException)
				{
					return;
				}
				using (var body = new MemoryStream())
				{
					context.Request.InputStream.CopyTo(body);
					// Only a request body is read here: RFC 6960 also lets clients send a GET with
					// the request base64-encoded in the URL, and it has responders answer an
					// unparsable request with malformedRequest, which this stub never returns.
					byte[] answer = Answer(new OcspReq(body.ToArray()));
					context.Response.ContentType = "application/ocsp-response";
					context.Response.OutputStream.Write(answer, 0, answer.Length);
					context.Response.Close();
				}
			}
		}

		private byte[] Answer(OcspReq request)
		{
			var generator = new BasicOcspRespGenerator(caKeys.Public);
			foreach (Req req in request.GetRequestList())
			{
				CertificateID id = req.GetCertID();
				// The revoked certificate's revocation time is always one hour before the answer,
				// not a recorded date as a CA's responder keeps.
				object status = !id.MatchesIssuer(CaCertificate) ? new UnknownStatus()
					: id.SerialNumber.Equals(RevokedCertificate.SerialNumber) ? new RevokedStatus(DateTime.UtcNow.AddHours(-1), CrlReason.KeyCompromise)
					: id.SerialNumber.Equals(GoodCertificate.SerialNumber) ? CertificateStatus.Good : new UnknownStatus();
				generator.AddResponse(id, (CertificateStatus)status);
			}
			X509Extension nonce = request.RequestExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
			if (nonce != null)
				generator.SetResponseExtensions(new X509Extensions((IDictionary)new Hashtable { { OcspObjectIdentifiers.PkixOcspNonce, nonce } }));
			BasicOcspResp basic = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKeys.Private), new[] { CaCertificate }, DateTime.UtcNow);
			return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded();
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
