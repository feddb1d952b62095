/*
 * Property keys for credential holders and events, each read once from StringResources when its
 * class is first used, so they carry the resource text of that moment rather than being
 * compile-time constants.
 */
using DORTEFEN.Resources;

namespace DORTEFEN.Plugin
{
    static class CredentialHolderProperty
    {
        public static readonly string CompanyId = StringResources.User_CompanyId;
        public static readonly string PhoneNumberId = StringResources.User_PhoneNumberId;
        public static readonly string EmailId = StringResources.User_EmailId;
        /// <summary>
        /// CardId and CodeId name the two properties of the credential-not-found event type in
        /// TypeDefinitions.
        /// </summary>
        public static readonly string CardId = StringResources.User_CardId;
        public static readonly string CodeId = StringResources.User_CodeId;
        public static readonly string GroupId = StringResources.User_GroupId;
        public static readonly string ZoneId = StringResources.User_ZoneId;
        public static readonly string LicensePlateId = StringResources.User_LicensePlateId;
    }

    static class EventProperty
    {
        public static readonly string LicensePlate = StringResources.EventProperty_LicensePlate;
    }
}
