/*
 * Enumerates license states with explicit integer codes running from zero to five.
 */
namespace OBNEVAN.Licensing
{
    public enum LicenseState
    {
        Valid = 0,
        NeedsRefresh = 1,
        Expired = 2,
        OfflineTooLong = 3,
        WrongDevice = 4,
        Invalid = 5
    }
}
