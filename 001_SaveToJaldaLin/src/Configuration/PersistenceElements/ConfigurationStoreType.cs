/*
 * Enumerates three configuration store kinds, numbered explicitly from 0 to 2.
 */
namespace SaveToJaldaLin.Configuration.PersistenceElements
{
    public enum ConfigurationStoreType
    {
        AllUsers = 0,
        CurrentUser = 1,
        Executable = 2
    }
}
