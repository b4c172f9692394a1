namespace Calritia.RSS
{
    /// <summary>
    /// Results of a registration check. The first three line up in number with
    /// REGISTRATION_STATUS (Checking, Registered and NotRegistered), so a status can be compared
    /// with them as an int.
    /// </summary>
    public enum RSSResult
    {
        Success = 0,
        OK_RSS_Registered = 1,
        OK_User_Registered = 2,
        OK_Visitor_Registered,
        Invalid_User,
        Invalid_RSS,
        OK_With_Warning_User,
        OK_With_Warning_RSS,
        Error_User_00,
        Error_RSS_00
    }
}
