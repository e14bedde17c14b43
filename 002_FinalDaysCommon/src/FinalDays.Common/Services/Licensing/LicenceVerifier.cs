using System;
using System.Security.Cryptography;

namespace FinalDays.Common.Services.Licensing
{
    public static class LicenceVerifier
    {
        // IMPORTANT:
        // The private key and this public key are linked. If you regenerate one keypair, you will need to regenerate the other!
        private const string LicencePublicKey = "<RSAKeyValue><Modulus>0qUtBEF5cwGebd0ghEuDlA82LpZyy2h40+xEKUvqqGbYFNaqie/EBZISpNzLiJCoCURro4VBBFONxMlEmHvYwtwMd/6zBR8PY8LAeMns1cvT6pfer1kKfRL3CmW8wDcTwvmW5SKHQyeSIVci1yop0QMRGHIXug3d8ubiWmRyecKVc+EI1SLie/oTZNrZtPgC7ahtySYAy+upJAQn0XDhOuvHVJotduX/qyHOasSbT8SV+M2AkMcqFv+Z3VSkTvTHBDFVZ2TbcI6X432hL6VkjS9WjH2Uca87WyN3PDrfbwiK/CmGAH+1tY/Gpg1TZsTie8iFydeX3jcXatf7c7c7ZQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static bool IsLicenceFileValid(LicenceFile licenceFile)
        {
            // Uses the user key store, so no machine-level key container access is needed.
            RSACryptoServiceProvider.UseMachineKeyStore = false;
            // The requested size only matters until FromXmlString replaces the key with the
            // embedded public key.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.FromXmlString(LicencePublicKey);
                var bytes = licenceFile.LicenceProperties.ToMarshalledBytes();
                // A null or non-base64 signature throws here instead of returning false.
                var signatureBytes = Convert.FromBase64String(licenceFile.Signature);

                // Checks a PKCS#1 v1.5 signature over the SHA-256 hash of the marshalled
                // properties.
                return rsa.VerifyData(bytes, new SHA256CryptoServiceProvider(), signatureBytes);
            }
        }
    }
}
