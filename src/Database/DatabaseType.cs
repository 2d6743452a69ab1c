/*
 * Lists the server kinds that a setup and its errors can name.
 */
namespace Telvovio.Support.Database
{
    public enum DatabaseType
    {
        Oracle,
        MariaDB
    }
}
