/*
 * Keeps a token response as JSON in Content, exposed unmapped as Tokens.
 */
using System.ComponentModel.DataAnnotations.Schema;
using xCommons.Extensions;
using xIdentityModels.Models;
using xModels.Base;

namespace xIdentityModels
{
    public class XApiToken : XBaseIntIDEntity
    {
        public string Content { get; set; }

        [NotMapped]
        public XTokenResponse Tokens
        {
            // Returns null for null or empty Content and parses Content on each get; edits to the
            // result reach Content only through the setter.
            get => Content.IsNullOrEmpty() ? null : Content.FromJSON<XTokenResponse>();
            set => Content = value.ToJSON();
        }
    }
}
