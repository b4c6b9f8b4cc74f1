using System.Security.Cryptography;
using System.Text;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// MD5
    /// </summary>
    public static class MD5Utl
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes, as lower-case hex.
        /// </summary>
        public static string GetMD5String(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sBuilder = new StringBuilder();
                foreach (var b in hash)
                {
                    sBuilder.Append(b.ToString("x2"));
                }
                return sBuilder.ToString();
            }
        }
    }
}
