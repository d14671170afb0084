/*
 * Turns text into bytes by reading it as hex digits. Characters with codes 1 to 126 stay as they
 * are, and every other character is either written as its code in four hex digits or dropped. The
 * public overloads choose escaping or dropping, strip spaces, pad to an even length and parse each
 * digit pair as one byte, so the printable part of the input must itself be hex text.
 */
using System;
using System.Text;


namespace cynovia
{


    //发送数据解析类
    public class communicationtool
    {
        /// <summary>
        /// 字符串转换为hex，中文转义、捞按占两个字节
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private static string convertchinese(string source)
        {
            StringBuilder sb = new StringBuilder();
            short value;
            char[] ch = source.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
            {
                // Codes from 0x8000 up turn negative as a short, but "X4" prints the 16-bit
                // pattern, so each escaped character gives exactly four digits; for example 'é'
                // gives "00E9".
                value = (short)ch[i];
                if (value > 0 && value < 127)//英文
                    sb.Append((char)value);
                else
                    sb.Append(value.ToString("X4"));//中文，捞按占两个字节
            }
            return sb.ToString();
        }

        /// <summary>
        /// 字符串转换为hex，过滤中文
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private static string filterchinese(string source)
        {
            StringBuilder sb = new StringBuilder();
            short value;
            char[] ch = source.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
            {
                value = (short)ch[i];
                if (value > 0 && value < 127)//英文
                    sb.Append((char)value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 字符串装换成hex类型（中文转义）
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static byte[] stringtohexbyte(string source)
        {
            return stringtohexbyte(source, false);
        }
        /// <summary>
        /// 字符串装换成hex类型
        /// </summary>
        /// <param name="source"></param>
        /// <param name="isfilterchinese">是否过滤中文字符</param>
        /// <returns></returns>
        public static byte[] stringtohexbyte(string source, bool isfilterchinese)
        {
            string hexString = isfilterchinese ? filterchinese(source) : convertchinese(source);
            hexString = hexString.Replace(" ", "");
            // An odd length gets a trailing zero, which becomes the low nibble of the last byte:
            // "ABC" gives 0xAB, 0xC0.
            hexString += hexString.Length % 2 != 0 ? "0" : "";

            byte[] retb = new byte[hexString.Length / 2];
            for (int i = 0, l = retb.Length; i < l; i++)
                retb[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return retb;
        }

    }
}
