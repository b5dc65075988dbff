/*
 * A flat user record, with strings for identity and contact data and bools for confirmation,
 * enable and ban state.
 */
namespace xIdentityModels.Descriptors
{
    public class XIdentityUserDescriptor
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public bool EmailConfirmed { get; set; }
        public string PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public bool IsEnable { get; set; }
        public bool IsBanned { get; set; }
        /// <summary>
        /// Kept as a string, while XUserProfileDto holds DateTime?, so converting between the two
        /// needs parsing.
        /// </summary>
        public string DateOfBirth { get; set; }
    }
}
