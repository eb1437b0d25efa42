/*
 * Defines call results: a success flag, message and state code, with untyped data built through Ok
 * and Fail, or typed data set directly.
 */
namespace PrileVan.Core.Domain
{
    /// <summary>
    /// 调用结果
    /// </summary>
    public class CallResultBase
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public EnumStateCode Code { get; set; }
    }

    /// <summary>
    /// 调用结果，带数据
    /// </summary>
    public class CallResult : CallResultBase
    {
        public object Data { get; set; }

        /// <summary>
        /// Marks the result successful and carries data, message and code together.
        /// </summary>
        public static CallResult Ok(object data, string message, EnumStateCode code)
        {
            return new CallResult { Success = true, Data = data, Message = message, Code = code };
        }

        public static CallResult Fail(string message, EnumStateCode code)
        {
            // Data is left null on failure, so callers should check Success before reading it.
            return new CallResult { Success = false, Message = message, Code = code };
        }
    }

    /// <summary>
    /// 调用结果，带指定类型的数据
    /// </summary>
    public class CallResult<T> : CallResultBase
    {
        /// <summary>
        /// Declares its own typed Data; this class has no factories, so every property is set by
        /// the caller.
        /// </summary>
        public T Data { get; set; }
    }
}
