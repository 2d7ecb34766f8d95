using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace QuickBookerShared
{
    /// <summary>
    /// A licence key of format 1: the licence data as JSON in Base64, a dot, and the Base64
    /// RSA-SHA256 signature of those bytes. Only a key whose signature the public key below
    /// verifies is valid, and only then is data set. The private half of the key is not part of
    /// this program.
    /// </summary>
    public class QuickBookerLicense1
    {
        private const string PUBLIC_KEY = "<RSAKeyValue><Modulus>"
            + "ucS6XbhUyVjZh9qmi0/0Bg3BFe0oLUU13uI125cT2tqP3cR1nXkGNq/LeTtBAjuYlL5dAaki0tnYjiHExQf/Osmj4eY4OSBN43M2kYEFgZq2gXTrxiQ69JOp15Hp2tVz7b6IXAmH/gC44P+8pZxBUbzqxU54Q0n9NaWiRnAj+ytmgMerTYRA9IYSYqkhqN43c0c+0FG/U3RdmMRUmfXA8YKi8K3KgjjtZO8EhLs6PfmOEKFtOByh8tRQD89RbDHKdEdDjicjBN7sq6iR7B+m8wneCKOTIj6DcMQkl6shLYoNRujYj6daM5ujfEUN3EVV2JLQ6fUJ2vKIYTjanI6Usw=="
            + "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public LicenseData data = null;

        public QuickBookerLicense1(string licenseKey)
        {
            try
            {
                string[] parts = licenseKey.Trim().Split('.');
                byte[] dataBytes = Convert.FromBase64String(parts[0]);
                byte[] signature = Convert.FromBase64String(parts[1]);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PUBLIC_KEY);
                    if (parts.Length == 2 && rsa.VerifyData(dataBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        data = JsonConvert.DeserializeObject<LicenseData>(Encoding.UTF8.GetString(dataBytes));
                    }
                }
            }
            catch (Exception)
            {
                // 空・不正な形式のキーは無効
                data = null;
            }
        }

        public bool isValid()
        {
            return data != null;
        }
    }

    /// <summary>
    /// What a licence grants. The user id is a mail address; the login id and the mail addresses
    /// are fixed to it when the flags say so. min_check_interval is in seconds.
    /// </summary>
    public class LicenseData
    {
        public string license_type = "";
        public DateTime valid_until = DateTime.MinValue;
        public string licensee = "";
        public string user_id = "";
        public bool auto_booking = false;
        public bool no_advertise = false;
        public int max_booking_config = 0;
        public int min_check_interval = 0;
        public bool login_id_fixed = false;
        public bool mail_address_fixed = false;

        public string getLicenseTypeName()
        {
            return license_type;
        }

        public string getLicenseValidUntilDateString()
        {
            return valid_until.ToString("yyyy/MM/dd");
        }

        public string getLicenseeName()
        {
            return licensee;
        }

        public string getUserId()
        {
            return user_id;
        }
    }
}
