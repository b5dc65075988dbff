/*
 * Holds an open-action request and checks it: Validate requires a device, a timestamp, one of
 * three known actions and a numeric timestamp that has not expired. The token is an MD5 of the
 * request's JSON with Checksum blanked, and ValidateToken recomputes that digest and compares it.
 */
using xCommons.Extensions;
using xModels.Base;
using xModels.Dtos;

namespace xIdentityModels.Dtos
{
    public class XOpenActionRequestDto : XBaseDto
    {
        public string Action { get; set; }
        public string Payload { get; set; }
        public string Checksum { get; set; }
        public XDeviceDto Device { get; set; }
        public string Timestamp { get; set; }

        public bool Validate()
        {
            var result =
                !Device.IsNull() &&
                !Timestamp.IsNull() &&
                !Action.IsNullOrEmpty() &&
                (Action == XOpenActions.HandShake || Action == XOpenActions.GetUserInfo || Action == XOpenActions.GetUserInfos) &&
                long.TryParse(Timestamp, out long timestamp) &&
                !timestamp.FromTimestamp().IsExPired();

            return result;
        }
        public string ToOpenActionToken()
        {
            var result = string.Empty;

            if (!Validate())
                return result;

            var clone = (XOpenActionRequestDto)this.MemberwiseClone();
            // Checksum is blanked on a shallow copy so the digest does not cover the value
            // compared against it, and this instance keeps its own Checksum.
            clone.Checksum = string.Empty;

            result = (clone.ToJSON() ?? "").ToMd5String();

            return result;
        }
        public bool ValidateToken(string token)
        {
            bool result =
                Validate() &&
                !token.IsNullOrEmpty() &&
                token == ToOpenActionToken();

            return result;
        }
    }
}
