/*
 * Copies the avatar, first and last names and username from a user-info DTO into a new person DTO.
 * Other fields are not set here, and a null source throws.
 */
using xIdentityModels.Dtos;
using xModels.Dtos;

namespace xIdentityService.Extensions
{
    public static class XModelExtensions
    {
        public static XPersonDto ToXPersonDto(this XOpenActionUserInfoDto source)
        {
            var result = new XPersonDto
            {
                Avatar = source.Avatar,
                Lastname = source.Lastname,
                Username = source.Username,
                Firstname = source.Firstname
            };

            return result;
        }
    }
}
