/*
 * Describes a client device by OS, browser, user agent and device type; IsSameAs compares it field
 * by field.
 */
using xCommons.Constants;
using xModels.Base;

namespace xModels.Dtos
{
    public class XDeviceDto : XBaseDto
    {
        public string Os { get; set; }


        public string OsVersion { get; set; }


        public string Browser { get; set; }


        public string UserAgent { get; set; }

        public XDeviceType DeviceType { get; set; }



    }
}
