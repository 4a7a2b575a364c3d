namespace ObbeLix
{
    /// <summary>
    /// The REQUIRED and OPTIONAL notes are not enforced by this class; every property defaults to
    /// null, so the consumer must check CommonName and the type-specific fields.
    /// </summary>
    public class CreateObjectModel : ObjectTemplateModel
    {
        public string UserPassword { get; set; }                                    // (OPTIONAL) ro.user and lo.contact => Password in case of rw.user
        public string UserPrincipalName { get; set; }                               // (OPTIONAL) ro.user and lo.contact
        public string CommonName { get; set; }                                      // (REQUIRED) ALL
        public string SAMAccountName { get; set; }                                  // (OPTIONAL) ro.user, lo.contact, ro.subgroup, ro.guestuser, lo.group
        public string GroupType { get; set; }                                       // (OPTIONAL) ro.subgroup
        public string Suffix { get; set; }                                          // (OPTIONAL) ALL ... Required when cloud location is selected and cloud does not have any suffix domain
        public string DistinguishedName { get; set; }                               // (OPTIONAL) Only for debugging purpose
    }
}
