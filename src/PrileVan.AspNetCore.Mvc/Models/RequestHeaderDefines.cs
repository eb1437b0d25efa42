/*
 * Names the auth-code request header, whose value RequestResponseLog masks when logging.
 */
namespace PrileVan.AspNetCore.Mvc.Models
{
    public class RequestHeaderDefines
    {
        public const string AUTH_CODE_HEADER = "BL-AUTH-CODE";
    }
}
