/*
 * Public profile of a person: username, first and last names and an avatar value.
 */
using xModels.Base;

namespace xModels.Dtos
{
    public class XPersonDto : XBaseDto
    {
        public string Username { get; set; }


        public string Firstname { get; set; }


        public string Lastname { get; set; }

        public string Avatar { get; set; }
    }
}
