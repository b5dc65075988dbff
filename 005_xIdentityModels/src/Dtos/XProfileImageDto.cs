/*
 * Describes one profile image with its names and paths. Every member except Id is bound to a
 * camelCase JSON key that may be missing. Nulls are skipped when writing and ignored when reading.
 */
using Newtonsoft.Json;
using System;
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XProfileImageDto : XBaseDto
    {
        /// <summary>
        /// Has no attribute, so Newtonsoft uses the member name "Id" as its key.
        /// </summary>
        public int Id { get; set; }
        [JsonProperty("name", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        [JsonProperty("thumb", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Thumb { get; set; }
        [JsonProperty("path", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Path { get; set; }
        [JsonProperty("thumbPath", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string ThumbPath { get; set; }
        /// <summary>
        /// DateTime cannot be null, so the null rule only matters when reading: a JSON null is
        /// skipped and leaves DateTime.MinValue instead of throwing.
        /// </summary>
        [JsonProperty("creationDate", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreationDate { get; set; }
    }
}
