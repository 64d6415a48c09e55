/*
 * States an app item can show, read from its Status.
 */
namespace Manager.Core.Models
{
    public enum EStatus
    {
        NotInstalled,
        Installed,
        UpdateAvailable,
        Downloading,
        Multi,
        NotAvailable
    }
}
