/*
 * Fetches this machine's signed instance document from the Azure Instance Metadata Service and
 * gives out its vmId only after the signature has been checked. VmId triggers one fetch on first
 * use. GetAttestedInfo calls GetAttestedDocument, which asks GetAttestation for a PKCS#7 blob
 * under a random nonce, decodes it, checks the signer's CN and certificate chain, and confirms
 * that the signed JSON echoes the same nonce. The result, a dictionary or null, is cached together
 * with a flag, so a failed attempt is not retried. Every failure ends as null, which VmId turns
 * into an empty string.
 */
namespace AccessControl
{
    internal class AzureInstanceAttestation
    {
        /// <summary>
        /// Base64 certificates used as extra chain-building input for the signature check; each is
        /// tried in turn until one succeeds.
        /// </summary>
        private static List<string> s_MicrosoftRootCert2007to2012 = new List<string>()
        {
            @"MIIDdzCCAl+gAwIBAgIEAgAAuTANBgkqhkiG9w0BAQUFADBaMQswCQYDVQQGEwJJRTESMBAGA1UEChMJQmFsdGltb3JlMRMwEQYDVQQLEwpDeWJlclRydXN0MSIwIAYDVQQDExlCYWx0aW1vcmUgQ3liZXJUcnVzdCBSb290MB4XDTAwMDUxMjE4NDYwMFoXDTI1MDUxMjIzNTkwMFowWjELMAkGA1UEBhMCSUUxEjAQBgNVBAoTCUJhbHRpbW9yZTETMBEGA1UECxMKQ3liZXJUcnVzdDEiMCAGA1UEAxMZQmFsdGltb3JlIEN5YmVyVHJ1c3QgUm9vdDCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAKMEuyKrmD1X6CZymrV51Cni4eiVgLGw41uOKymaZN+hXe2wCQVt2yguzmKiYv60iNoS6zjrIZ3AQSsBUnuId9Mcj8e6uYi1agnnc+gRQKfRzMpijS3ljwumUNKoUMMo6vWrJYeKmpYcqWe4PwzV9/lSEy/CG9VwcPCPwBLKBsua4dnKM3p31vjsufFoREJIE9LAwqSuXmD+tqYF/LTdB1kC1FkYmGP1pWPgkAx9XbIGevOF6uvUA65ehD5f/xXtabz5OTZydc93Uk3zyZAsuT3lySNTPx8kmCFcB5kpvcY67Oduhjprl3RjM71oGDHweI12v/yejl0qhqdNkNwnGjkCAwEAAaNFMEMwHQYDVR0OBBYEFOWdWTCCR1jMrPoIVDaGezq1BE3wMBIGA1UdEwEB/wQIMAYBAf8CAQMwDgYDVR0PAQH/BAQDAgEGMA0GCSqGSIb3DQEBBQUAA4IBAQCFDF2O5G9RaEIFoN27TyclhAO992T9Ldcw46QQF+vaKSm2eT929hkTI7gQCvlYpNRhcL0EYWoSihfVCr3FvDB81ukMJY2GQE/szKN+OMY3EU/t3WgxjkzSswF07r51XgdIGn9w/xZchMB5hbgF/X++ZRGjD8ACtPhSNzkE1akxehi/oCr0Epn3o0WC4zxe9Z2etciefC7IpJ5OCBRLbf1wbWsaY71k5h+3zvDyny67G7fyUIhzksLi4xaNmjICq44Y3ekQEe5+NauQrz4wlHrQMz2nZQ/1/I6eYs9HRCwBXbsdtTLSR9I4LtD+gdwyah617jzV/OeBHRnDJELqYzmp"
        };

        /// <summary>
        /// Accepted suffixes for the common name of the signing certificate.
        /// </summary>
        private static List<string> s_ProductionDomains = new List<string>()
        {
            "metadata.azure.com",
            "metadata.azure.us",
            "metadata.azure.cn",
            "metadata.microsoftazure.de"
        };

        // Invoke the IMDS service and obtain the attested data (if available)
        private byte[]? GetAttestation(int nonce)
        {
            byte[]? attestation = null;
            try
            {
                // The nonce goes into the query string so that the service signs it into the
                // returned document.
                var request = new HttpRequestMessage(HttpMethod.Get, $"http://169.254.169.254/metadata/attested/document?api-version=2019-03-11&nonce={nonce}");
                // The metadata service rejects requests that lack this header.
                request.Headers.Add("Metadata", "true");

                var response = InstanceIdentity.Client.SendAsync(request);
                response.Wait(5000);

                var result = response.Result.EnsureSuccessStatusCode();
                var responseBodyAsJson = result.Content.ReadAsStringAsync().Result;

                // The unverified response is parsed into the shared field here, but
                // GetAttestedInfo then overwrites it with the verified result or null, so VmId
                // never sees this raw form.
                m_attestedDocument = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(responseBodyAsJson);

                if (m_attestedDocument == null || !m_attestedDocument.TryGetValue("signature", out object? objSignature) || objSignature is not string signature)
                {
                    return null;
                }
                // The signature field holds the base64 PKCS#7 blob that GetAttestedDocument
                // decodes.
                attestation = Convert.FromBase64String(signature);
            }
            catch
            {
                // Any failure, whether network, non-success status, JSON or base64, is reported as
                // null.
                return null;
            }

            return attestation;
        }

        // Fetch the attested data (aka 'document')
        private Dictionary<string, object>? GetAttestedDocument()
        {
            // A fresh random nonce in [0, int.MaxValue) ties the signed document to this request;
            // it is compared against the signed copy at the end.
            var nonce = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, int.MaxValue);
            var pkcs7 = GetAttestation(nonce);
            if (pkcs7 == null)
            {
                return null;
            }

            var cms = new System.Security.Cryptography.Pkcs.SignedCms();
            try
            {
                cms.Decode(pkcs7);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }

            // A detached signature carries no embedded content, so there would be no document to
            // read.
            if (cms.Detached)
            {
                return null;
            }

            bool fCertCorrectRoot = false;
            // Certificates[0] is taken as the leaf; its subject is split on commas and only the
            // first CN= field is tested against the domain suffixes.
            var leafCert = cms.Certificates[0];
            foreach (var field in leafCert.SubjectName.Name.Split(','))
            {
                if (!field.StartsWith("CN="))
                {
                    continue;
                }
                var cn = field.Substring(3);
                foreach (var prodRoot in s_ProductionDomains)
                {
                    if (cn.EndsWith(prodRoot))
                    {
                        fCertCorrectRoot = true;
                        break;
                    }
                }
                // Only consider first 'CN' field
                break;
            }

            bool fCertChainOK = false;
            foreach (string MSroot in s_MicrosoftRootCert2007to2012)
            {
                try
                {
                    var trustedMSCachain = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(MSroot));
                    // verifySignatureOnly: false makes CheckSignature validate the signer's
                    // certificate chain as well as the signature, using the given certificate as
                    // extra store; a failure throws CryptographicException.
                    cms.CheckSignature(new System.Security.Cryptography.X509Certificates.X509Certificate2Collection(trustedMSCachain), verifySignatureOnly: false);
                    fCertChainOK = true;
                    break;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    continue;
                }
            }

            // Both the CN check and the signature and chain check must pass.
            if (!fCertChainOK || !fCertCorrectRoot)
            {
                // Document signature or signer is invalid
                return null;
            }

            var content = System.Text.Encoding.UTF8.GetString(cms.ContentInfo.Content);

            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(content);
            // The nonces are compared as strings because the JSON parser may return a long, e.g.
            // 12345L and the int 12345 both give "12345".
            if (result == null || !result.TryGetValue("nonce", out object? signedNonce) || signedNonce?.ToString() != nonce.ToString())
            {
                return null;
            }
            return result;
        }

        public string VmId
        {
            get
            {
                // Fetches only once; after a failure, later reads keep returning an empty string.
                if (!m_fAttemptedGetAttestedDocument)
                {
                    GetAttestedInfo();
                }
                if (m_attestedDocument != null && m_attestedDocument.TryGetValue("vmId", out object? result) && result != null)
                {
                    return result.ToString();
                }
                return "";
            }
        }

        /// <summary>
        /// Set after the first attempt whether or not it succeeded, which stops repeated requests.
        /// </summary>
        private bool m_fAttemptedGetAttestedDocument = false;
        private Dictionary<string, object>? m_attestedDocument;

        private void GetAttestedInfo()
        {
            m_attestedDocument = GetAttestedDocument();
            m_fAttemptedGetAttestedDocument = true;
        }
    }
}
