/*
 * Holds the values of one license login together with what the server returned. UpdatesFolder
 * starts as "updates", the same fallback that LicenseService.ValidateAsync returns when no folder
 * is given.
 */
namespace MuCompilador.Instalador.Models;

public class LicenseSession
{
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public string LicenseDomain { get; set; } = "";
    public string UpdatesFolder { get; set; } = "updates";
    public string ExpirationDate { get; set; } = "";
}
