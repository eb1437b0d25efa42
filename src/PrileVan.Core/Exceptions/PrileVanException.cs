/*
 * Business exception that carries an EnumStateCode alongside the message passed to Exception.
 */
using System;
using PrileVan.Core.Domain;

namespace PrileVan.Core.Exceptions
{
    /// <summary>
    /// 业务异常，带状态码
    /// </summary>
    public class PrileVanException : Exception
    {
        public EnumStateCode Code { get; }

        public PrileVanException(string message, EnumStateCode code) : base(message)
        {
            Code = code;
        }
    }
}
