/*
 * Extension methods that add query parameters and headers to a RestSharp RestRequest and return
 * the same request, so calls can be chained. Query values pass through AsHttpParamString before
 * they are added. Optional values that are empty or not positive are skipped, so they leave the
 * request unchanged.
 */
namespace xHttpService.Extensions
{
    #region Using Directives

    using System;

    using RestSharp;

    using xModels.Dtos;

    using xCommons.Extensions;

    #endregion

    public static class RestSharpExtensions
    {

        /// <summary>
        /// ContainsDetail and IsAscending are always sent once a query is given, while Filter,
        /// SortBy, Page and PageSize are sent only when set. For example, Page 0 with PageSize 20
        /// adds ContainsDetail, IsAscending and PageSize, but no Page parameter.
        /// </summary>
        public static RestRequest AttachXQuery(
            this RestRequest source,
            XQuery query
        )
        {

            // When IsNull reports no query, the request comes back with no parameters added.
            if (query.IsNull())
            {
                return source;
            }

            // Escaping these fixed names leaves them as they are, because they hold only letters.
            var containsDetailQueryName = Uri.EscapeDataString("ContainsDetail");
            var containsDetailQueryValue = query.ContainsDetail.AsHttpParamString();
            source.AddQueryParameter(containsDetailQueryName, containsDetailQueryValue);

            var isAscendingQueryName = Uri.EscapeDataString("IsAscending");
            var isAscendingQueryValue = query.IsAscending.AsHttpParamString();
            source.AddQueryParameter(isAscendingQueryName, isAscendingQueryValue);

            if (!query.Filter.IsNullOrEmpty())
            {
                var filterQueryName = Uri.EscapeDataString("Filter");
                var filterQueryValue = query.Filter.AsHttpParamString();
                source.AddQueryParameter(filterQueryName, filterQueryValue);
            }

            if (!query.SortBy.IsNullOrEmpty())
            {
                var sortByQueryName = Uri.EscapeDataString("SortBy");
                var sortByQueryValue = query.SortBy.AsHttpParamString();
                source.AddQueryParameter(sortByQueryName, sortByQueryValue);
            }

            // Zero and negative values are left out rather than sent, which holds for Page here
            // and PageSize below.
            if (query.Page > 0)
            {
                var pageQueryName = Uri.EscapeDataString("Page");
                var pageQueryValue = query.Page.AsHttpParamString();
                source.AddQueryParameter(pageQueryName, pageQueryValue);
            }

            if (query.PageSize > 0)
            {
                var pageSizeQueryName = Uri.EscapeDataString("PageSize");
                var pageSizeQueryValue = query.PageSize.AsHttpParamString();
                source.AddQueryParameter(pageSizeQueryName, pageSizeQueryValue);
            }

            return source;
        }

        public static RestRequest AttachDestUser(
            this RestRequest source,
            string destUser
        )
        {

            // A destUser that IsNullOrEmpty rejects adds no parameter.
            if (destUser.IsNullOrEmpty())
            {
                return source;
            }

            var destUserQueryName = Uri.EscapeDataString("destUser");
            var destUserQueryValue = destUser.AsHttpParamString();
            source.AddQueryParameter(destUserQueryName, destUserQueryValue);

            return source;
        }

        public static RestRequest AddXPoweredBy(
            this RestRequest source,
            string poweredByValue
        )
        {
            // No check is made on poweredByValue here, unlike GetRestClient, which skips an empty
            // value.
            source.AddHeader("X-PoweredBy", poweredByValue);

            return source;
        }

        public static RestRequest AddXAccessToken(
            this RestRequest source,
            string token
        )
        {
            // The raw token gets the Bearer scheme in front, so "abc" becomes "Bearer abc". Pass
            // the token without a prefix, or it is doubled.
            token = $"Bearer {token}";
            source.AddHeader("Authorization", token);

            return source;
        }

    }
}
