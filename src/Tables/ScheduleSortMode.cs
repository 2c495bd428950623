/*
 * Schedule sort choices; Alphabetical is 0 and so the default.
 */
namespace AlnoRex.Tables
{
    public enum ScheduleSortMode
    {
        Alphabetical = 0,
        BrowserOrganization = 1
    }
}
