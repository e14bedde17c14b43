/*
 * Stores one best score for XML persistence together with an integer array whose first element is
 * a check value. The array is written to XML as a hex string, eight lowercase hex digits per
 * integer, and setting either the array or the string rebuilds the other, so both stay in sync.
 * IsValid recomputes the check from the score and the rest of the array.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace FinalDays.Client.Services.Score.Repository
{
    [XmlType("bestScore")]
    public class BestScore
    {
        private string _dataString;
        private int[] _data;

        [XmlAttribute("id")]
        public string Id { get; set; }
        [XmlAttribute("score")]
        public int Score { get; set; }
        [XmlElement("data")]
        public string DataString
        {
            // When the string had a length that is not a multiple of eight or a non-hex chunk, the
            // string is kept as it was read while Data becomes null.
            get { return _dataString; }
            set
            {
                _dataString = value;
                _data = GetData(value);
            }
        }
        [XmlIgnore]
        public int[] Data
        {
            get { return _data; }
            private set
            {
                _data = value;
                _dataString = GetDataString(value);
            }
        }
        [XmlElement("wasUploaded")]
        public bool WasUploaded { get; set; }

        public BestScore()
        {
        }

        public BestScore(string id, int score, int[] data)
        {
            Id = id;
            Score = score;
            Data = data;
            WasUploaded = false;
        }

        public bool IsValid()
        {
            if (Data == null || Data.Length == 0)
            {
                return false;
            }

            var dataCopy = new int[Data.Length];
            Array.Copy(Data, dataCopy, Data.Length);

            // Element 0 holds the check value, so the copy replaces it with Score before hashing;
            // changing either the score or any later element changes the MD5.
            dataCopy[0] = Score;

            using (var cryptoServiceProvider = new MD5CryptoServiceProvider())
            {
                var dataBytes = new byte[dataCopy.Length * 4];
                Buffer.BlockCopy(dataCopy, 0, dataBytes, 0, dataBytes.Length);
                var hashData = cryptoServiceProvider.ComputeHash(dataBytes);
                // Only the first four bytes of the MD5 digest are used, read as an int and
                // compared with the stored element 0.
                var hash = BitConverter.ToInt32(hashData, 0);
                return hash == Data[0];
            }
        }

        private static int[] GetData(string dataString)
        {
            // Example: sixteen characters give two integers, while twelve (12 % 8 = 4) or an empty
            // string give null.
            if (dataString.Length == 0 || dataString.Length % 8 != 0)
            {
                return null;
            }

            var result = new int[dataString.Length / 8];
            for (var i = 0; i < result.Length; i++)
            {
                int hex;
                // A chunk of eight hex digits with the top bit set parses to a negative int, so
                // "ffffffff" becomes -1, matching what "x8" writes back.
                if (!int.TryParse(dataString.Substring(i * 8, 8), NumberStyles.HexNumber, NumberFormatInfo.CurrentInfo, out hex))
                {
                    return null;
                }
                result[i] = hex;
            }
            return result;
        }

        private static string GetDataString(int[] data)
        {
            var sb = new StringBuilder(data.Length * 8);
            for (var i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("x8"));
            }
            return sb.ToString();
        }
    }
}
