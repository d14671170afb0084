/*
 * Static helpers for checking input and hashing text: two regular-expression validators, for
 * signed integers and for dotted IPv4 addresses, and an MD5 hex digest of a string that is built
 * through a small StringBuilder helper.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Text;
using System.Windows;
using System.Security.Cryptography;



namespace cynovia
{
    public class tool
    {


        /// <summary>
        /// 判断字符串是否为Int类型
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsInt(string str)
        {
            // At least one digit is needed; a null str makes Regex.IsMatch throw.
            string pattern = @"^[+-]?\d+$";
            return Regex.IsMatch(str, pattern);
        }




        /// <summary>
        /// 判断字符串是否为IPv4字符串 
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsIpv4(string str)
        {
            string pattern = @"^((([1]\d{2})|(22[0-3])|([1-9]\d)|(2[01]\d)|[1-9])\.(([1]\d{2})|(2[0-4]\d)|(25[0-5])|([1-9]\d)|\d)\.(([1]\d{2})|(2[0-4]\d)|(25[0-5])|([1-9]\d)|\d)\.(([1]\d{2})|(2[0-4]\d)|(25[0-5])|([1-9]\d)|\d))$";
            return Regex.IsMatch(str, pattern);
        }




        /// <summary>
        /// 对字符串进行MD5加密操作
        /// </summary>
        public static string MD5String(string str)
        {
            try
            {
                byte[] result = null;
                MD5 Hash = new MD5CryptoServiceProvider();//获得对象 
                try
                {
                    // Encoding.Default chooses the bytes, so the digest of non-ASCII text depends
                    // on that encoding; a null str throws here, and the method returns null.
                    byte[] buf = Encoding.Default.GetBytes(str);
                    result = Hash.ComputeHash(buf); //将数据进行HASH转换
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    Hash.Clear();
                }

                if (result == null) return null;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < result.Length; i++)
                    sb = BulidString(sb, result[i].ToString("x", System.Globalization.NumberFormatInfo.InvariantInfo).PadLeft(2, '0'));

                return sb.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }


        private static StringBuilder BulidString(StringBuilder sb, params object[] objects)
        {
            // Appends each non-null object and returns the same builder, or returns null if no
            // builder was given.
            if (sb == null) return null;
            foreach (var o in objects)
            {
                if (o != null)
                    sb.Append(o);
            }
            return sb;
        }

    }
}
