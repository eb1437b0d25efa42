/*
 * Enum and object helpers: an enum's numeric value, its Description text falling back to its name,
 * and a lowercase hex MD5 of an object's JSON.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PrileVan.Core.Extensions
{
    public static class CommonExtension
    {
        /// <summary>
        /// 枚举转数值
        /// </summary>
        public static int ToInt(this Enum value)
        {
            // Throws OverflowException when the enum's underlying value lies outside the int
            // range.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// 枚举的描述，没有描述时取其名称
        /// </summary>
        public static string ToDescription(this Enum value)
        {
            // An undefined value such as (EnumStateCode)7 formats as "7", has no matching field,
            // and so returns "7".
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>
        /// 对象JSON的MD5值
        /// </summary>
        public static string ToMd5(this object value)
        {
            // The hash depends on the JSON text, so property order and serializer settings change
            // it.
            var bytes = MD5.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
            // Produces 32 lowercase hex characters.
            return Convert.ToHexString(bytes).ToLower();
        }
    }
}
