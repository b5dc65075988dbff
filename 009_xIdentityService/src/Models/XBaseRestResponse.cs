using RestSharp;

namespace xIdentityService.Models
{
    /// <summary>
    /// Represent a base response for all restful service responses
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class XBaseRestResponse<T>
    {
        /// <summary>
        /// Expose restful response model
        /// </summary>
        public T Model { get; set; }

        /// <summary>
        /// Expose restful response
        /// </summary>
        public IRestResponse  Response { get; set; }
    }
}
