// Stand-in for the maker's Fennotor.Common.Utils library: XML serialization to and from a string, and
// the TripleDES that the stored settings are encrypted with.
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Fennotor.Common.Utils
{
    public static class SerializeUtils
    {
        public static string ToXmlString<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T FromXmlString<T>(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public static class CryptoUtils
    {
        public static byte[] Encrypt3DES(byte[] data, byte[] key, byte[] iv)
        {
            using (var des = TripleDES.Create())
            {
                des.Key = key;
                return des.EncryptCbc(data, iv);
            }
        }

        public static byte[] Decrypt3DES(byte[] data, byte[] key, byte[] iv)
        {
            using (var des = TripleDES.Create())
            {
                des.Key = key;
                return des.DecryptCbc(data, iv);
            }
        }
    }
}
